/*
 * Shows a notification-area icon: a left click toggles dock mode, and the context menu offers the
 * dock toggle, spotlight, a start-with-Windows checkbox and exit. Each action is a delegate
 * supplied by the owner, so this class only forwards clicks. The checkbox is refreshed from the
 * getter each time the menu opens and reports changes through the setter.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Forms = System.Windows.Forms;

namespace WindowsDock;

internal sealed class TrayIconHost : IDisposable
{
    private readonly Forms.NotifyIcon _icon;
    private readonly Action _toggle;
    private readonly Action _toggleSpotlight;
    private readonly Action _exit;
    private readonly Func<bool> _getStartWithWindows;
    private readonly Action<bool> _setStartWithWindows;
    private readonly Forms.ToolStripMenuItem _autostartItem;

    public TrayIconHost(
        Action toggleDockMode,
        Action exit,
        Action toggleSpotlight,
        Func<bool> getStartWithWindows,
        Action<bool> setStartWithWindows)
    {
        _toggle = toggleDockMode;
        _exit = exit;
        _toggleSpotlight = toggleSpotlight;
        _getStartWithWindows = getStartWithWindows;
        _setStartWithWindows = setStartWithWindows;
        _icon = new Forms.NotifyIcon
        {
            Icon = SystemIcons.Application,
            Visible = true,
            // NotifyIcon.Text ist auf 127 Zeichen (NotifyIconData) begrenzt!
            Text = "WindowsDock – Strg+Alt+D: Taskleiste · Strg+Alt+Leertaste: Spotlight. Linksklick: Dock-Modus."
        };
        _icon.MouseClick += OnMouseClick;
        var menu = new Forms.ContextMenuStrip();
        menu.Opening += OnContextMenuOpening;
        menu.Items.Add("Taskleiste ↔ Dock wechseln", null, (_, _) => _toggle());
        menu.Items.Add("Spotlight (Strg+Alt+Leertaste)", null, (_, _) => _toggleSpotlight());
        _autostartItem = new Forms.ToolStripMenuItem("Mit Windows starten")
        {
            CheckOnClick = true
        };
        // CheckOnClick flips Checked before Click is raised, so the setter receives the new state.
        _autostartItem.Click += (_, _) => _setStartWithWindows(_autostartItem.Checked);
        menu.Items.Add(_autostartItem);
        menu.Items.Add("Beenden", null, (_, _) => _exit());
        _icon.ContextMenuStrip = menu;
    }

    public void ShowBalloon(string title, string text, Forms.ToolTipIcon icon = Forms.ToolTipIcon.Info)
    {
        _icon.ShowBalloonTip(6000, title, text, icon);
    }

    private void OnContextMenuOpening(object? sender, CancelEventArgs e)
    {
        // Reading the setting on every opening keeps the checkmark correct even if the setting was
        // changed elsewhere.
        _autostartItem.Checked = _getStartWithWindows();
    }

    private void OnMouseClick(object? sender, Forms.MouseEventArgs e)
    {
        if (e.Button == Forms.MouseButtons.Left) _toggle();
    }

    public void Dispose()
    {
        // Hiding first removes the icon from the notification area before the object is released.
        _icon.Visible = false;
        _icon.ContextMenuStrip?.Dispose();
        _icon.Dispose();
    }
}
