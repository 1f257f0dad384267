using System.Reflection;
using Microsoft.Win32;

namespace Lornenex.Tests;

public class TrayTests
{
    private static ToolStripItem MenuItem(UiThread ui, string text)
    {
        var icon = (NotifyIcon)typeof(TrayContext).GetField("icon", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(ui.Made)!;
        return icon.ContextMenuStrip!.Items.Cast<ToolStripItem>().Single(item => item.Text == text);
    }

    private static string[] StatusWindowTexts() => Application.OpenForms.OfType<StatusForm>()
        .SelectMany(form => form.Controls[0].Controls.Cast<Control>()).Select(control => control.Text).ToArray();

    [Fact]
    public void StartShowsCodeAndReadyStatusAndQuitEndsTheTray()
    {
        var ui = new UiThread(() => new TrayContext());
        ui.Until(() => StatusWindowTexts().Contains("Bereit – warte auf iPhone oder Watch"), "the status window");
        Assert.Contains(ui.Invoke(StatusWindowTexts), text => System.Text.RegularExpressions.Regex.IsMatch(text, @"^\d \d \d \d$"));

        ui.Invoke(() => { MenuItem(ui, "Beenden").PerformClick(); return 0; });
        Assert.True(ui.Ended);
    }

    [Fact]
    public void AutostartMenuWritesAndRemovesTheRunValue()
    {
        static object? RunValue() => Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")?.GetValue("Lornenex");
        using var ui = new UiThread(() => new TrayContext());
        var item = (ToolStripMenuItem)ui.Invoke(() => MenuItem(ui, "Mit Windows starten"));
        ui.Until(() => item.Enabled && !item.Checked, "the autostart state");

        ui.Invoke(() => { item.PerformClick(); return 0; });
        ui.Until(() => RunValue() is not null, "the Run value");
        ui.Invoke(() => { item.PerformClick(); return 0; });
        ui.Until(() => RunValue() is null, "the Run value to go");
    }
}
