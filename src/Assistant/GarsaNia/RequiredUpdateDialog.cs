/*
 * Shows a fixed-size, always-on-top dialog that the user cannot dismiss while an update is
 * required. The owner subscribes to UpdateRequested and ExitRequested, reports progress through
 * SetProgress and errors through SetFailure, and closes the form with CompleteAndClose (OK) or
 * CloseForExit (Abort). Those two methods are the only way to set allowClose, and OnFormClosing
 * cancels every close attempt until one of them has run.
 */
using System.Drawing;
using System.Windows.Forms;

namespace GarsaNia;

internal sealed class RequiredUpdateDialog : Form
{
    private readonly Label message;
    private readonly Label progress;
    /// <summary>
    /// Stays false until one of the two close methods runs; while false, OnFormClosing cancels any
    /// close request.
    /// </summary>
    private bool allowClose;

    internal SoftButton UpdateButton { get; }
    internal SoftButton ExitButton { get; }
    internal bool AllowClose => allowClose;
    internal event Func<Task>? UpdateRequested;
    internal event Action? ExitRequested;

    internal RequiredUpdateDialog(ClientUpdateRequirement requirement)
    {
        Text = "必须更新咕咕赚钱助手同步器";
        ClientSize = new Size(560, 300);
        // Setting both limits to the current size, after ClientSize is applied, pins the window so
        // it cannot be resized.
        MinimumSize = MaximumSize = Size;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        ShowInTaskbar = false;
        TopMost = true;
        ControlBox = false;
        MaximizeBox = false;
        MinimizeBox = false;
        BackColor = Theme.Background;
        ForeColor = Theme.Text;
        Font = Theme.Font(10);

        var heading = Theme.Label("版本过低", 18, true);
        heading.SetBounds(28, 24, 500, 42);
        Controls.Add(heading);
        message = Theme.Label(requirement.DisplayText(), 11, false);
        message.SetBounds(28, 78, 504, 118);
        message.Font = Theme.Font(11);
        Controls.Add(message);
        progress = Theme.Label("", 9, false);
        progress.SetBounds(28, 198, 504, 40);
        progress.ForeColor = Theme.Muted;
        Controls.Add(progress);

        UpdateButton = new SoftButton("立即更新", true) { Size = new Size(190, 44), Location = new Point(154, 240) };
        ExitButton = new SoftButton("退出", false) { Size = new Size(150, 44), Location = new Point(362, 240) };
        // The handler awaits the subscriber's task, and does nothing if no handler is attached.
        UpdateButton.Click += async (_, _) => { if (UpdateRequested is not null) { await UpdateRequested(); } };
        ExitButton.Click += (_, _) => ExitRequested?.Invoke();
        Controls.Add(UpdateButton);
        Controls.Add(ExitButton);
    }

    internal void SetProgress(string text)
    {
        progress.Text = text;
        // Disabling the Update button stops a second request while one is running; the Exit button
        // keeps its state.
        UpdateButton.Enabled = false;
    }

    internal void SetFailure(string text)
    {
        progress.Text = text;
        UpdateButton.Enabled = true;
        ExitButton.Enabled = true;
    }

    internal void CompleteAndClose()
    {
        allowClose = true;
        DialogResult = DialogResult.OK;
        Close();
    }

    internal void CloseForExit()
    {
        allowClose = true;
        DialogResult = DialogResult.Abort;
        Close();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (!allowClose)
        {
            e.Cancel = true;
        }
        // The base handler still runs after a cancel, so Closing subscribers see the cancelled
        // request.
        base.OnFormClosing(e);
    }
}
