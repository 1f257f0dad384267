using System.Runtime.CompilerServices;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Lornenex.Tests;

/// <summary>A Windows Forms message loop on its own STA thread, as Program.Main runs one.</summary>
internal sealed class UiThread : IDisposable
{
    private readonly Thread thread;
    private readonly Control control = null!;

    public object Made { get; private set; } = null!;

    /// <summary>Settings go to a folder of the tests' own, not to the user's.</summary>
    [ModuleInitializer]
    internal static void KeepSettingsApart() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "lornenex-tests-" + Guid.NewGuid().ToString("N")));

    public UiThread(Func<object> make)
    {
        var ready = new TaskCompletionSource<Control>();
        thread = new Thread(() =>
        {
            try
            {
                var invoker = new Control();
                invoker.CreateControl();
                Made = make();
                ready.SetResult(invoker);
            }
            catch (Exception ex)
            {
                ready.SetException(ex);
                return;
            }
            if (Made is ApplicationContext context) Application.Run(context);
            else Application.Run();
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.IsBackground = true;
        thread.Start();
        control = ready.Task.GetAwaiter().GetResult();
    }

    public T Invoke<T>(Func<T> work) => (T)control.Invoke(work);

    public bool Ended => thread.Join(TimeSpan.FromSeconds(10));

    /// <summary>Waits up to ten seconds for the condition, checked on the UI thread.</summary>
    public void Until(Func<bool> condition, string what)
    {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!Invoke(condition))
        {
            Assert.True(DateTime.UtcNow < deadline, "Timed out waiting for " + what);
            Thread.Sleep(50);
        }
    }

    public void Dispose()
    {
        if (thread.IsAlive)
        {
            Invoke(() =>
            {
                (Made as IDisposable)?.Dispose();
                Application.ExitThread();
                return 0;
            });
        }
        thread.Join(TimeSpan.FromSeconds(10));
    }
}
