/*
 * Exercises the Builder account link code: it checks how BuilderAccountPresentation maps each
 * account state to what is shown, then drives a BuilderAccountLink through a fake transport
 * delegate. The fake counts every request, records each consent id, and can fail once with a
 * network error, so the tests can prove when a request was or was not sent. Parse and the error
 * text are checked separately. Check counts each pass and throws on the first failure, so Run
 * either prints the total or stops at the broken rule.
 */
using System;
using System.Collections.Generic;
using System.Threading;

internal static class BuilderAccountLinkTests
{
    /// <summary>
    /// Reset at the start of Run and printed at the end, so the reported total covers only the
    /// latest run.
    /// </summary>
    private static int checks;

    private static void Check(bool ok, string name)
    {
        if (!ok) throw new Exception("Builder account link: " + name);
        checks++;
    }

    private static Dictionary<string, object> State(string state, string email)
    {
        return new Dictionary<string, object> { { "ok", true }, { "state", state }, { "email", email } };
    }

    /// <summary>
    /// Passes only when the action throws a BuilderAccountLinkError whose Code matches exactly. If
    /// it does not throw, the check fails under the expected code. Any other exception type escapes
    /// Run uncaught.
    /// </summary>
    private static void Reject(Action action, string code)
    {
        bool ok = false;
        try { action(); }
        catch (BuilderAccountLinkError error) { ok = error.Code == code; }
        Check(ok, code);
    }

    public static void Run()
    {
        checks = 0;
        var linked = new BuilderAccountPresentation(new BuilderAccountState("linked", "person@example.com", null));
        Check(linked.Linked && !linked.ShowEmail && linked.ShowAction && linked.Action == "Unlink" && linked.Message == "person@example.com", "linked account hides connect prompt and shows email and unlink");
        var assigned = new BuilderAccountPresentation(new BuilderAccountState("linked", null, "Sample Builder"));
        Check(!assigned.ShowEmail && assigned.Message == "Sample Builder", "manual assignment shows account name when email is absent");
        var pending = new BuilderAccountPresentation(new BuilderAccountState("pending", "person@example.com", null));
        Check(!pending.Linked && pending.ShowEmail && pending.Action == "Cancel pending link", "pending connection remains editable");
        var unassigned = new BuilderAccountPresentation(new BuilderAccountState("unassigned", null, null));
        Check(unassigned.ShowEmail && !unassigned.ShowAction, "unlinked desktop can connect another email");

        // Counts transport calls, so later checks can compare against a snapshot to prove that
        // nothing reached the network.
        int calls = 0;
        var ids = new List<string>();
        bool transient = false;
        // The fake accepts three request shapes. GET must have no body. DELETE may carry only an
        // unlink flag. Anything else must be a POST with exactly the email and consent_id keys.
        var client = new BuilderAccountLink("fixture-host-token", (method, body, cancel) => {
            calls++;
            if (method == "GET") { Check(body == null, "status sends no email or consent body"); return State("unassigned", null); }
            if (method == "DELETE")
            {
                Check(body == null || (body.Count == 1 && (bool)body["unlink"]), "unlink sends only the explicit intent");
                return State("unassigned", null);
            }
            Check(method == "POST" && body.Count == 2, "connect sends only email and consent id");
            Check((string)body["email"] == "person@example.com", "email is normalized before submission");
            string id = (string)body["consent_id"]; Guid parsed;
            // In the "D" format, hyphens sit at indexes 8 and 13, so index 14 is the first
            // character of the third group, which holds the UUID version digit.
            Check(Guid.TryParseExact(id, "D", out parsed) && id[14] == '4', "each consent uses UUIDv4");
            ids.Add(id);
            // Clearing the flag before throwing makes only the first attempt fail, so the client's
            // second attempt succeeds.
            if (transient) { transient = false; throw new BuilderAccountLinkError("account-link-network", true); }
            return State("pending", "person@example.com");
        });
        Check(client.Read(CancellationToken.None).State == "unassigned", "blank installation stays unassigned");
        int afterReads = calls;
        // Passing false for the physical-input argument must be rejected before any request is
        // built, which the calls check below confirms.
        Reject(() => client.Connect("person@example.com", false, CancellationToken.None), "physical-input-required");
        Reject(() => client.CancelPending(false, CancellationToken.None), "physical-input-required");
        Reject(() => client.Unlink(false, CancellationToken.None), "physical-input-required");
        Check(calls == afterReads, "injected input cannot send sharing or cancellation requests");
        // Cases include an empty string, an embedded newline, a display-name form, a domain with
        // no dot, text with spaces, and a 255-character string.
        string[] invalid = { "", "person\n@example.com", "Name <person@example.com>", "person@local", "not an email", new string('x', 255) };
        for (int i = 0; i < invalid.Length; i++)
        {
            string email = invalid[i];
            Reject(() => client.Connect(email, true, CancellationToken.None), "invalid-email");
        }
        Check(calls == afterReads, "invalid input never reaches the network");

        transient = true;
        var requested = client.Connect(" Person@Example.com ", true, CancellationToken.None);
        Check(requested.State == "pending" && requested.Email == "person@example.com", "typed email remains pending, not proof of a Builder identity");
        // After one failed and one retried send, ids holds two entries, and they must match.
        Check(ids.Count == 2 && ids[0] == ids[1], "network retry reuses the same in-memory consent");
        client.Connect("person@example.com", true, CancellationToken.None);
        Check(ids.Count == 3 && ids[2] != ids[1], "a new physical Connect creates fresh consent");
        Check(client.CancelPending(true, CancellationToken.None).State == "unassigned", "pending consent can be cancelled physically");
        Check(client.Unlink(true, CancellationToken.None).State == "unassigned", "linked email can be unlinked physically");

        Check(BuilderAccountLink.Parse(State("linked", "person@example.com")).State == "linked", "only server state reports a linked account");
        Reject(() => BuilderAccountLink.Parse(State("admin", "person@example.com")), "account-link-invalid-response");
        // An email value ending in a newline must fail parsing rather than be echoed back.
        Reject(() => BuilderAccountLink.Parse(State("linked", "PRIVATE_RESPONSE_CONTENT\n")), "account-link-invalid-response");

        // This transport throws a plain Exception that contains the response text, the email and
        // the host token. Read must turn it into a BuilderAccountLinkError that contains none of
        // them.
        var failing = new BuilderAccountLink("fixture-host-token", (method, body, cancel) =>
            { throw new Exception("PRIVATE_RESPONSE_CONTENT person@example.com fixture-host-token"); });
        // The "Expected safe failure" exception is not a BuilderAccountLinkError, so it escapes
        // the catch and fails the run.
        try { failing.Read(CancellationToken.None); throw new Exception("Expected safe failure"); }
        catch (BuilderAccountLinkError safe) { Check(!safe.Message.Contains("PRIVATE") && !safe.Message.Contains("person@example.com") && !safe.Message.Contains("fixture-host-token"), "unknown server exceptions never appear in visible errors"); }

        // The token is cancelled before Read is called. The client must throw
        // OperationCanceledException and leave calls unchanged.
        using (var source = new CancellationTokenSource())
        {
            source.Cancel();
            bool cancelled = false;
            int beforeCancellation = calls;
            try { client.Read(source.Token); }
            catch (OperationCanceledException) { cancelled = true; }
            Check(cancelled && calls == beforeCancellation, "shutdown cancels before sending a request");
        }

        Console.WriteLine("Builder account link passed: " + checks + " consent, email, retry, state, cancellation and error privacy checks.");
    }
}
