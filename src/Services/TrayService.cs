/*
 * Shows a notification-area icon taken from the running executable's icon. Its menu and
 * double-click call the show, reconnect and exit callbacks supplied by the owner, and it shows
 * balloon warnings for failed connections.
 */
using System.Windows.Forms;
using Drawing = System.Drawing;

namespace DorviTia.Services;

public sealed class TrayService : IDisposable
{
    private readonly NotifyIcon _icon;
    public TrayService(Action show, Action reconnect, Action exit)
    {
        var menu = new ContextMenuStrip();
        menu.Items.Add("Open DorviTia", null, (_, _) => show());
        menu.Items.Add("Check connections now", null, (_, _) => reconnect());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Exit", null, (_, _) => exit());

        _icon = new NotifyIcon
        {
            Text = "DorviTia",
            Icon = Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!)!,
            ContextMenuStrip = menu,
            Visible = true
        };
        _icon.DoubleClick += (_, _) => show();
    }

    public void NotifyFailure(string message)
        => _icon.ShowBalloonTip(5000, "Galmenix connection issue", message, ToolTipIcon.Warning);

    public void Dispose()
    {
        // The icon is hidden before disposal so that it leaves the notification area right away.
        _icon.Visible = false;
        _icon.Dispose();
    }
}
