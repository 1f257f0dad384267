/*
 * Builds TrayContext instances on the shared UI thread and drives their menu items by text,
 * reading the private icon and form fields through reflection. One test checks the status window's
 * ready line and spaced code and that Beenden ends the tray; the other toggles autostart and
 * watches the Run value in the current user's registry.
 */
using System.Reflection;
using Microsoft.Win32;

namespace Lornenex.Tests;

public class TrayTests
{
    public TrayTests() => Laptop.UseFreePort();

    private static T Field<T>(TrayContext tray, string name) =>
        (T)typeof(TrayContext).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(tray)!;

    /// <summary>
    /// Single throws unless exactly one item has this text.
    /// </summary>
    private static ToolStripItem MenuItem(TrayContext tray, string text) =>
        Field<NotifyIcon>(tray, "icon").ContextMenuStrip!.Items.Cast<ToolStripItem>().Single(item => item.Text == text);

    /// <summary>Clicks "Beenden" and tells whether the tray asked its message loop to end.</summary>
    private static bool Quit(TrayContext tray) => Ui.Invoke(() =>
    {
        // ThreadExit must be raised during the click for ended to be true when it is checked.
        bool ended = false;
        tray.ThreadExit += (_, _) => ended = true;
        MenuItem(tray, "Beenden").PerformClick();
        Field<StatusForm?>(tray, "form")?.Close();
        return ended && !Field<NotifyIcon>(tray, "icon").Visible;
    });

    [Fact]
    public void StartShowsCodeAndReadyStatusAndQuitEndsTheTray()
    {
        var tray = Ui.Invoke(() => new TrayContext());
        // Texts of the controls inside the status form's first control, or none while there is no
        // form.
        string[] Texts() => Field<StatusForm?>(tray, "form")?.Controls[0].Controls.Cast<Control>().Select(control => control.Text).ToArray() ?? [];

        Ui.Until(() => Texts().Contains(Laptop.Ready), "the status window");
        // The code is shown as four digits split by spaces, such as 1 2 3 4.
        Assert.Contains(Ui.Invoke(Texts), text => System.Text.RegularExpressions.Regex.IsMatch(text, @"^\d \d \d \d$"));
        // No browser here: the failure to open the help page is ignored.
        Ui.Invoke(() => { MenuItem(tray, "Hilfe im Web").PerformClick(); return 0; });
        Assert.True(Quit(tray));
    }

    [Fact]
    public void AutostartMenuWritesAndRemovesTheRunValue()
    {
        static object? RunValue() => Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")?.GetValue("Lornenex");
        var tray = Ui.Invoke(() => new TrayContext());
        var item = (ToolStripMenuItem)Ui.Invoke(() => MenuItem(tray, "Mit Windows starten"));
        // Waits until the item is enabled and unchecked before the first click.
        Ui.Until(() => item.Enabled && !item.Checked, "the autostart state");

        Ui.Invoke(() => { item.PerformClick(); return 0; });
        Ui.Until(() => RunValue() is not null, "the Run value");
        Ui.Invoke(() => { item.PerformClick(); return 0; });
        Ui.Until(() => RunValue() is null, "the Run value to go");
        Quit(tray);
    }
}
