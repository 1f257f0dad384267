// Stand-in for Windows.ApplicationModel in the net48 build under Mono: this process has no package
// identity, so Package.Current throws as it does in any unpackaged process, and Autostart takes the
// registry's Run value.
namespace Windows.ApplicationModel;

public sealed class Package
{
    public static Package Current => throw new InvalidOperationException("The process has no package identity.");
}

public enum StartupTaskState
{
    Disabled,
    DisabledByUser,
    Enabled,
    DisabledByPolicy,
    EnabledByPolicy,
}

public sealed class StartupTask
{
    public StartupTaskState State => throw NoPackage();

    public static Task<StartupTask> GetAsync(string taskId) => throw NoPackage();

    public Task<StartupTaskState> RequestEnableAsync() => throw NoPackage();

    public void Disable() => throw NoPackage();

    private static InvalidOperationException NoPackage() => new("Startup tasks need a package identity.");
}
