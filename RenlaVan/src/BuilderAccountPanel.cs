using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

/// <summary>
/// The status window's account panel over BuilderAccountLink: the link's state as
/// BuilderAccountPresentation puts it, the email box with Connect while not linked, and Unlink or
/// Cancel pending link. A change carries the physical consent of the click that asked for it
/// (physical(), read on the UI thread); requests run off the UI thread and the panel shows their
/// result or the error's message.
/// </summary>
internal sealed class BuilderAccountPanel : Panel {
    readonly BuilderAccountLink link;
    readonly Func<bool> physical;
    internal readonly Label Heading = new Label(), Message = new Label();
    internal readonly TextBox Email = new TextBox();
    internal readonly Button ConnectButton = new Button(), ActionButton = new Button();
    BuilderAccountPresentation shown;

    internal BuilderAccountPanel(BuilderAccountLink link, Func<bool> physical) {
        this.link = link; this.physical = physical;
        Size = new Size(392, 122);
        Heading.SetBounds(0, 0, 392, 22);
        Heading.Font = new Font(Font, FontStyle.Bold);
        Message.SetBounds(0, 24, 392, 36);
        Message.ForeColor = Color.DimGray;
        Email.SetBounds(0, 64, 270, 24);
        ConnectButton.SetBounds(280, 62, 112, 28);
        ConnectButton.Text = "Connect";
        ActionButton.SetBounds(0, 62, 180, 28);
        ActionButton.Visible = false;
        Heading.Text = "Builder account";
        Message.Text = "Reading the account link...";
        Controls.AddRange(new Control[] { Heading, Message, Email, ConnectButton, ActionButton });
        ConnectButton.Click += delegate { bool consent = physical(); string text = Email.Text; Run(cancel => link.Connect(text, consent, cancel)); };
        ActionButton.Click += delegate {
            bool consent = physical(), linked = shown != null && shown.Linked;
            Run(cancel => linked ? link.Unlink(consent, cancel) : link.CancelPending(consent, cancel));
        };
    }

    /// <summary>
    /// Reads the link's state from the server.
    /// </summary>
    internal Task Reload() { return Run(link.Read); }

    Task Run(Func<CancellationToken, BuilderAccountState> call) {
        ConnectButton.Enabled = ActionButton.Enabled = false;
        return Task.Run(() => call(CancellationToken.None)).ContinueWith(done => {
            try { if (!IsDisposed) BeginInvoke(new Action<Task<BuilderAccountState>>(Show), done); } catch (InvalidOperationException) { }
        });
    }

    void Show(Task<BuilderAccountState> done) {
        ConnectButton.Enabled = ActionButton.Enabled = true;
        if (done.IsFaulted) {
            BuilderAccountLinkError error = done.Exception.InnerException as BuilderAccountLinkError;
            Message.Text = error != null ? error.Message : BuilderAccountLinkError.MessageFor("account-link-unavailable");
            return;
        }
        shown = new BuilderAccountPresentation(done.Result);
        Heading.Text = shown.Heading;
        Message.Text = shown.Message;
        Email.Visible = ConnectButton.Visible = shown.ShowEmail;
        ActionButton.Visible = shown.ShowAction;
        ActionButton.Text = shown.Action;
        ActionButton.Top = shown.ShowEmail ? 92 : 62;
        if (shown.Linked) Email.Text = "";
    }
}
