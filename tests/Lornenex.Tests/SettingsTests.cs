/*
 * Checks that Settings.Load keeps the pairing code and mac id from one load to the next, and that
 * an unparseable settings file is replaced by a new four-digit code and a mac id that later loads
 * keep.
 */
namespace Lornenex.Tests;

public class SettingsTests
{
    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lornenex", "settings.json");

    [Fact]
    public void CodeAndMacIdOutlastARestartAndABrokenFileIsReplaced()
    {
        var first = Settings.Load();
        var again = Settings.Load();
        Assert.Equal(first.PairingCode, again.PairingCode);
        Assert.Equal(first.MacId, again.MacId);

        File.WriteAllText(FilePath, "{ kaputt");
        var fresh = Settings.Load();
        Assert.Matches(@"^\d{4}$", fresh.PairingCode);
        Assert.Equal(fresh.MacId, Settings.Load().MacId);
    }
}
