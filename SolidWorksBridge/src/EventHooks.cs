namespace SybeTo
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Reflection;

    /// <summary>
    /// Wires COM event handlers by event name. Each handler is a lambda compiled
    /// to a delegate matching the event's actual parameter types; its arguments
    /// are boxed into an object array and passed to the callback.
    /// </summary>
    public sealed class EventHooks : IDisposable
    {
        readonly List<Action> undo = new List<Action>();

        public void Add(object source, Type contract, string eventName, Func<object[], int> callback)
        {
            var evt = contract.GetEvent(eventName);
            // An unknown event name is ignored silently, and nothing is recorded for undo.
            if (evt == null)
            {
                return;
            }
            var invoke = evt.EventHandlerType.GetMethod("Invoke");
            var parameters = invoke.GetParameters()
                .Select(p => Expression.Parameter(p.ParameterType, p.Name))
                .ToArray();
            // Each argument is converted to object, so value-type arguments arrive boxed in the
            // array.
            var arguments = Expression.NewArrayInit(
                typeof(object),
                parameters.Select(a => Expression.Convert(a, typeof(object))));
            var call = Expression.Invoke(Expression.Constant(callback), arguments);
            // The callback's int result becomes the handler's return value; for a void event
            // delegate it is discarded.
            var handler = Expression.Lambda(evt.EventHandlerType, call, parameters).Compile();
            evt.AddEventHandler(source, handler);
            // The undo step keeps this exact delegate instance, because removal only matches the
            // instance that was added.
            undo.Add(() => evt.RemoveEventHandler(source, handler));
        }

        public void Dispose()
        {
            foreach (var remove in undo)
            {
                // Failures are swallowed so that one failed removal does not stop the remaining
                // ones.
                try { remove(); } catch { }
            }
            undo.Clear();
        }
    }
}
