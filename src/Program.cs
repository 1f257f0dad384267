/*
 * Starts the tray app unless another instance in this session already holds the named mutex.
 */
namespace Lornenex;

internal static class Program
{
    [STAThread]
    static void Main()
    {
        using var single = new Mutex(true, @"Local\Lornenex.Windows", out var first);
        if (!first) return;

        ApplicationConfiguration.Initialize();
        Application.Run(new TrayContext());
    }
}
