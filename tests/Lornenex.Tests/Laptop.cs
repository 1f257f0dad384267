using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace Lornenex.Tests;

/// <summary>The program's model started on a UI thread, on a fresh adapter and a free port of its own.</summary>
internal sealed class Laptop : IDisposable
{
    public const string Ready = "Bereit – warte auf iPhone oder Watch";

    private readonly AppModel model;

    public int Port { get; }
    public BluetoothAdapter Adapter { get; }

    public Laptop(BluetoothAdapter? adapter = null)
    {
        Port = UseFreePort();
        BluetoothAdapter.Default = Adapter = adapter ?? new BluetoothAdapter();

        model = Ui.Invoke(() =>
        {
            var started = new AppModel();
            _ = started.StartAsync();
            return started;
        });
        Until(model => model.BluetoothStatus != "Bluetooth wird vorbereitet …");
    }

    /// <summary>Points the Bluetooth stand-in at a port that no one holds.</summary>
    public static int UseFreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Environment.SetEnvironmentVariable("LORNENEX_BLE_PORT", port.ToString());
        return port;
    }

    public T On<T>(Func<AppModel, T> read) => Ui.Invoke(() => read(model));

    public void Until(Func<AppModel, bool> condition) => Ui.Until(() => condition(model), "the model");

    public TestPhone Connect() => new(Port);

    /// <summary>A phone paired with the code shown, its authorized state read.</summary>
    public TestPhone Pair(string? device)
    {
        var phone = Connect();
        phone.State();
        phone.Command(new { action = "pair", code = On(model => model.PairingCode), device });
        phone.State(state => state.GetProperty("authorized").GetBoolean());
        return phone;
    }

    public void Dispose() => On(_ =>
    {
        model.Dispose();
        return 0;
    });
}

/// <summary>A phone as the stand-in radio takes it: a TCP client speaking its frames.</summary>
internal sealed class TestPhone : IDisposable
{
    private readonly TcpClient tcp = new() { ReceiveTimeout = 10000 };
    private readonly Phone frames;

    /// <summary>The frames are the stand-in's own, read and written from the phone's end.</summary>
    public TestPhone(int port)
    {
        tcp.Connect(IPAddress.Loopback, port);
        frames = new Phone(tcp);
    }

    /// <summary>The last message read, and how many notifications it came in.</summary>
    public JsonElement Last { get; private set; }
    public int LastChunks { get; private set; }

    public (char Kind, byte[] Payload) Receive() => frames.Receive() ?? throw new IOException("closed");

    /// <summary>Writes bytes at an offset with response and returns the answer: 0 or the protocol error.</summary>
    public byte Write(int offset, byte[] data)
    {
        frames.Send('W', [(byte)(offset >> 8), (byte)offset, .. data]);
        while (true)
        {
            var (kind, payload) = Receive();
            if (kind == 'R') return payload[0];
        }
    }

    public byte Command(object command) => Write(0, JsonSerializer.SerializeToUtf8Bytes(command));

    /// <summary>The next message on a characteristic ('S' or 'T') that fits, joined from its chunks.</summary>
    public JsonElement Message(char characteristic, Func<JsonElement, bool>? fits = null)
    {
        while (true)
        {
            var data = new List<byte>();
            LastChunks = 0;
            while (true)
            {
                var (kind, payload) = Receive();
                if (kind != characteristic) continue;
                LastChunks++;
                data.AddRange(payload.Skip(1));
                if (payload[0] == 0) break;
            }
            Last = JsonDocument.Parse(Encoding.UTF8.GetString(data.ToArray())).RootElement;
            if (fits is null || fits(Last)) return Last;
        }
    }

    public JsonElement State(Func<JsonElement, bool>? fits = null) => Message('S', fits);

    public void Dispose() => tcp.Close();
}
