using System.Runtime.CompilerServices;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Lornenex.Tests;

/// <summary>
/// The one Windows Forms message loop of the tests, on its own STA thread, as Program.Main runs one.
/// Mono's WindowsFormsSynchronizationContext posts to the first thread that made one, so every
/// test shares this thread.
/// </summary>
internal static class Ui
{
    private static readonly Control Invoker = Start();

    /// <summary>Settings go to a folder of the tests' own, not to the user's.</summary>
    [ModuleInitializer]
    internal static void KeepSettingsApart() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "lornenex-tests-" + Guid.NewGuid().ToString("N")));

    private static Control Start()
    {
        var ready = new TaskCompletionSource<Control>();
        var thread = new Thread(() =>
        {
            var invoker = new Control();
            invoker.CreateControl();
            ready.SetResult(invoker);
            Application.Run();
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.IsBackground = true;
        thread.Start();
        return ready.Task.GetAwaiter().GetResult();
    }

    public static T Invoke<T>(Func<T> work) => (T)Invoker.Invoke(work);

    /// <summary>Waits up to ten seconds for the condition, checked on the UI thread.</summary>
    public static void Until(Func<bool> condition, string what)
    {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!Invoke(condition))
        {
            Assert.True(DateTime.UtcNow < deadline, "Timed out waiting for " + what);
            Thread.Sleep(50);
        }
    }
}
