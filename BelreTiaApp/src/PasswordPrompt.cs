/*
 * Shows a modal, topmost password dialog with a message, a masked text box and OK and Cancel
 * buttons, and returns the typed text or null. Ask builds the form, runs it with ShowDialog over
 * the given owner and disposes it after reading the box. The top-down auto-sized panel lets the
 * form grow and shrink to fit the message, which wraps at 320 pixels wide.
 */
namespace BelreTia.App;

/// The one WinForms password prompt. Activates itself when shown:
/// the shell shows it over a hidden form that was never made the foreground window.
internal sealed class PasswordPrompt : Form
{
    private readonly TextBox _pass = new() { UseSystemPasswordChar = true, Width = 300 };

    private PasswordPrompt(string message, Icon icon)
    {
        Text = "BelreTia";
        Icon = icon;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        TopMost = true;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(16);
        Font = SystemFonts.MessageBoxFont ?? Font;

        var panel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false };
        panel.Controls.Add(new Label { Text = message, AutoSize = true, MaximumSize = new(320, 0), Margin = new(0, 0, 0, 10) });
        panel.Controls.Add(new Label { Text = "Password", AutoSize = true });
        panel.Controls.Add(_pass);
        var buttons = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Width = 300, Margin = new(0, 12, 0, 0),
        };
        buttons.Controls.Add(new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true });
        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, AutoSize = true };
        buttons.Controls.Add(ok);
        panel.Controls.Add(buttons);
        Controls.Add(panel);

        AcceptButton = ok;
        // Cancel was added to the button panel first, so it is index 0; with RightToLeft flow it
        // sits rightmost, with OK to its left.
        CancelButton = buttons.Controls[0] as IButtonControl;

        // Focusing the box after activation lets the user type the password at once, without
        // clicking into it.
        Shown += (_, _) => { Activate(); _pass.Focus(); };
    }

    /// The password, or null if cancelled.
    public static string? Ask(IWin32Window? owner, string message, Icon icon)
    {
        using var dialog = new PasswordPrompt(message, icon);
        // Any result other than OK, including closing the window, yields null; the text is read
        // before the using declaration disposes the dialog.
        return dialog.ShowDialog(owner) == DialogResult.OK ? dialog._pass.Text : null;
    }
}
