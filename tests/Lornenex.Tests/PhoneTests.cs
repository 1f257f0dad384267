/*
 * Drives a Laptop host and simulated phones end to end: pairing with the shown code, state
 * messages, commands written in parts by offset, dropping phones on a new code or a disconnect,
 * the radio and adapter status, and the advertised name. Each test builds its own Laptop, connects
 * or pairs TestPhone clients, and waits for the laptop model or the phone's state to reach an
 * expected value through On, Until and a predicate passed to State. Reflection reads private
 * fields where a test must reach the laptop's internal worker.
 */
using System.Reflection;
using System.Text;
using Windows.Devices.Bluetooth;
using Windows.Devices.Radios;

namespace Lornenex.Tests;

public class PhoneTests
{
    /// <summary>
    /// Reads the authorized flag of a state message; a missing or non-boolean property throws and
    /// fails the test.
    /// </summary>
    private static bool Authorized(System.Text.Json.JsonElement state) => state.GetProperty("authorized").GetBoolean();

    /// <summary>
    /// Reads a non-public instance field by name; with a wrong name GetField returns null and the
    /// call throws NullReferenceException.
    /// </summary>
    private static T Private<T>(object owner, string name) =>
        (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(owner)!;

    [Fact]
    public void PhonesAreGreetedAndPairOnlyWithTheRightCode()
    {
        using var laptop = new Laptop();
        using var phone = laptop.Connect();
        // A newly connected phone gets a state before it pairs, and that state is not yet
        // authorized.
        Assert.False(Authorized(phone.State()));

        string code = laptop.On(model => model.PairingCode);
        // Picks a code that surely differs from the real one: if the code is 0000 it sends 1111,
        // otherwise 0000. The write itself still returns 0, so the refusal shows only in the
        // state.
        Assert.Equal(0, phone.Command(new { action = "pair", code = code == "0000" ? "1111" : "0000" }));
        Assert.True(phone.State().GetProperty("rejected").GetBoolean());

        phone.Command(new { action = "pair", code });
        // Waits for the first state that reports authorized.
        var state = phone.State(Authorized);
        // Longer than one notification of 182 bytes, and joined back by the chunks' flags.
        Assert.True(phone.LastChunks > 1);
        Assert.Equal(laptop.On(model => model.MacName), state.GetProperty("macName").GetString());

        using var named = laptop.Pair("Mein iPhone");
        laptop.Until(model => model.StatusLine == "Verbunden: Gerät, Mein iPhone");

        // A phone that pairs while a poll still waits on PowerPoint hears the authorized state too.
        using var gate = new ManualResetEventSlim();
        // Reaches the model's private controller and its worker, then starts a Run<bool> job that
        // blocks on the gate for up to ten seconds, so the laptop stays busy while the watch
        // pairs.
        object worker = laptop.On(model => Private<object>(Private<object>(model, "controller"), "worker"));
        worker.GetType().GetMethod("Run")!.MakeGenericMethod(typeof(bool)).Invoke(worker, [new Func<bool>(() => gate.Wait(10000))]);
        // Until the busy flag is set, the job does not yet hold the worker.
        laptop.Until(model => Private<bool>(model, "busy"));
        using var watch = laptop.Connect();
        watch.State();
        watch.Command(new { action = "pair", code, device = "Watch" });
        // The status line takes in the watch even while the worker is blocked.
        laptop.Until(model => model.StatusLine == "Verbunden: Gerät, Mein iPhone, Watch");
        // Releasing the gate lets the held job finish; only then must the watch receive an
        // authorized state.
        gate.Set();
        Assert.True(Authorized(watch.State(Authorized)));
    }

    [Fact]
    public void CommandWrittenInPartsIsHandledWhenWholeAndAGapOrAnOverlongPartIsRefused()
    {
        using var laptop = new Laptop();
        using var phone = laptop.Connect();
        phone.State();
        byte[] pair = Encoding.UTF8.GetBytes($"{{\"action\":\"pair\",\"code\":\"{laptop.On(model => model.PairingCode)}\"}}");

        // The two parts, at offset 0 and offset 12, meet exactly, so they join into the whole JSON
        // command.
        Assert.Equal(0, phone.Write(0, pair.Take(12).ToArray()));
        Assert.Equal(0, phone.Write(12, pair.Skip(12).ToArray()));
        Assert.True(Authorized(phone.State(Authorized)));

        Assert.Equal(0, phone.Write(0, pair.Take(12).ToArray()));
        // After 12 bytes, a part at offset 20 leaves bytes 12 to 19 unwritten, and that gap is
        // refused with 0x07.
        Assert.Equal(0x07, phone.Write(20, pair.Skip(20).ToArray()));
        // A single part of 513 bytes is refused with 0x0D.
        Assert.Equal(0x0D, phone.Write(0, new byte[513]));
    }

    [Fact]
    public void NewCodeDropsPhonesAndGreetsThemAgain()
    {
        using var laptop = new Laptop();
        using var phone = laptop.Pair("Mein iPhone");
        string old = laptop.On(model => model.PairingCode);

        // On needs a result from the work it runs, hence the 0.
        laptop.On(model => { model.RegenerateCode(); return 0; });
        // Waits for a state that is no longer authorized, which the phone receives after the new
        // code.
        Assert.False(Authorized(phone.State(state => !Authorized(state))));
        Assert.NotEqual(old, laptop.On(model => model.PairingCode));
        // With every phone dropped, the status goes back to Ready.
        Assert.Equal(Laptop.Ready, laptop.On(model => model.StatusLine));
    }

    [Fact]
    public void PhoneThatGoesAwayIsDropped()
    {
        using var laptop = new Laptop();
        var phone = laptop.Pair(null);
        laptop.Until(model => model.StatusLine == "Verbunden: Gerät");

        // Disposing the phone closes its connection without any unpair command.
        phone.Dispose();
        laptop.Until(model => model.StatusLine == Laptop.Ready);
    }

    [Fact]
    public void StatusFollowsTheAdapterAndTheRadioSwitch()
    {
        using (var withoutRole = new Laptop(new BluetoothAdapter { IsPeripheralRoleSupported = false }))
            Assert.Contains("Peripherie-Rolle fehlt", withoutRole.On(model => model.StatusLine));

        using var laptop = new Laptop();
        // Result blocks until the radio is returned.
        Radio radio = laptop.Adapter.GetRadioAsync().Result!;
        radio.SetStateAsync(RadioState.Off);
        laptop.Until(model => model.StatusLine == "Bluetooth ist aus. Schalte es in den Windows-Einstellungen ein.");
        // While the radio is off, no phone can connect: Connect throws a SocketException.
        Assert.ThrowsAny<System.Net.Sockets.SocketException>(() => laptop.Connect());

        radio.SetStateAsync(RadioState.On);
        laptop.Until(model => model.StatusLine == Laptop.Ready);
        using var phone = laptop.Connect();
        Assert.False(Authorized(phone.State()));
    }

    [Fact]
    public void AdvertisedNameKeepsWholeCharactersOnlyAndATakenPortAbortsAdvertising()
    {
        // Connects a TestPhone to the port, expects its first message to be of kind 'A' and
        // returns that message's payload as the advertised name bytes.
        static byte[] Advertised(PeripheralService service, int port)
        {
            using var phone = new TestPhone(port);
            var (kind, payload) = phone.Receive();
            Assert.Equal('A', kind);
            return payload;
        }

        using var laptop = new Laptop();
        // Disposing the laptop stops its own service but keeps its Port, so the services below can
        // advertise there alone.
        laptop.Dispose();
        var cafe = new PeripheralService { LocalName = "Café" };
        cafe.StartAsync().Wait();
        Assert.Equal("Café", Encoding.UTF8.GetString(Advertised(cafe, laptop.Port)));

        var taken = new PeripheralService { LocalName = "Zweiter Start" };
        // Starts while cafe still advertises, so it stops with ResourceInUse and does not
        // advertise.
        taken.StartAsync().Wait();
        Assert.False(taken.IsAdvertising);
        Assert.Equal("Bluetooth-Werbung abgebrochen (ResourceInUse).", taken.Status);
        cafe.Stop();

        // Ä takes two bytes in UTF-8 after eleven one-byte letters; the advertised name drops it
        // whole rather than keep half a character.
        var cut = new PeripheralService { LocalName = "AbcdefghijkÄ" };
        cut.StartAsync().Wait();
        Assert.Equal("Abcdefghijk", Encoding.UTF8.GetString(Advertised(cut, laptop.Port)));
        cut.Stop();
    }
}
