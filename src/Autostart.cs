using Windows.ApplicationModel;

namespace Lornenex;

internal static class Autostart
{
    // Matches the Id in Package.appxmanifest (<desktop:StartupTask TaskId="...">).
    private const string TaskId = "LornenexStartup";

    // Ordinary autostart when running without a package, where there is no StartupTask.
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    private const string ProductName = "Lornenex";

    /// <summary>Whether the process is running with a package identity (MSIX build).</summary>
    private static bool IsPackaged
    {
        get
        {
            // Package.Current throws in an unpackaged process, which counts as not packaged.
            try { return Package.Current is not null; }
            catch { return false; }
        }
    }

    public static async Task<bool> IsEnabledAsync()
    {
        if (IsPackaged)
        {
            var task = await StartupTask.GetAsync(TaskId);
            // EnabledByPolicy also counts as on, since the user cannot change it.
            return task.State is StartupTaskState.Enabled or StartupTaskState.EnabledByPolicy;
        }

        using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey);
        // Only the presence of the value counts; its stored path is not compared with the current
        // executable.
        return key?.GetValue(ProductName) is not null;
    }

    public static async Task SetAsync(bool on)
    {
        try
        {
            if (IsPackaged)
            {
                var task = await StartupTask.GetAsync(TaskId);
                if (on)
                {
                    // The user or policy may refuse; TrayContext reads the state back into the
                    // menu check.
                    await task.RequestEnableAsync();
                }
                else
                {
                    task.Disable();
                }
            }
            else
            {
                using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RunKey);
                if (on)
                    key!.SetValue(ProductName, $"\"{Environment.ProcessPath}\"");
                else
                    key!.DeleteValue(ProductName, false);
            }
        }
        catch
        {
            // Startup task or registry unavailable: autostart stays as it was.
        }
    }
}
