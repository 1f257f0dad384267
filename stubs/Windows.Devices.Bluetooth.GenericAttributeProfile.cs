// Stand-in for the Bluetooth LE GATT server of Windows
// (Windows.Devices.Bluetooth.GenericAttributeProfile) in the net48 build under Mono. Creating the
// provider and its characteristics succeeds. While the provider advertises, phones reach it as TCP
// clients on 127.0.0.1 at the port in LORNENEX_BLE_PORT (47474 when unset); a port that can't be had
// aborts advertising with ResourceInUse, and StopAdvertising closes the port and its phones.
//
// Each connection is one phone with its own device id. Connecting subscribes it to every notifying
// characteristic, closing unsubscribes it; its MaxNotificationSize is 182. Frames both ways are one
// byte kind, a two-byte big-endian payload length, then the payload:
//   phone to program: 'W' (write with response) or 'w' (write without response) to the writable
//     characteristic; payload: a two-byte big-endian offset, then the bytes written.
//   program to phone: 'A', the advertisement's service data, first on connecting (empty without it);
//     'R', the answer to a 'W': one byte, 0 or the protocol error; 'S' and 'T', one notification of
//     the state or of the thumbnail characteristic.
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices.WindowsRuntime;
using Lornenex;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Devices.Bluetooth.GenericAttributeProfile;

[Flags]
public enum GattCharacteristicProperties
{
    None = 0,
    Write = 8,
    Notify = 16,
}

public enum GattProtectionLevel
{
    Plain,
}

public enum GattWriteOption
{
    WriteWithResponse,
    WriteWithoutResponse,
}

public enum GattServiceProviderAdvertisementStatus
{
    Created,
    Stopped,
    Started,
    Aborted,
    StartedWithoutAllAdvertisementData,
}

public static class GattProtocolError
{
    public static byte InvalidOffset => 0x07;
    public static byte InvalidAttributeValueLength => 0x0D;
}

public sealed class GattServiceProviderResult(BluetoothError error, GattServiceProvider? serviceProvider)
{
    public BluetoothError Error { get; } = error;
    public GattServiceProvider? ServiceProvider { get; } = serviceProvider;
}

public sealed class GattLocalCharacteristicResult(BluetoothError error, GattLocalCharacteristic? characteristic)
{
    public BluetoothError Error { get; } = error;
    public GattLocalCharacteristic? Characteristic { get; } = characteristic;
}

public sealed class GattServiceProviderAdvertisingParameters
{
    public bool IsConnectable { get; set; }
    public bool IsDiscoverable { get; set; }
    public IBuffer? ServiceData { get; set; }
}

public sealed class GattServiceProviderAdvertisementStatusChangedEventArgs(GattServiceProviderAdvertisementStatus status, BluetoothError error)
{
    public GattServiceProviderAdvertisementStatus Status { get; } = status;
    public BluetoothError Error { get; } = error;
}

public sealed class GattLocalCharacteristicParameters
{
    public GattCharacteristicProperties CharacteristicProperties { get; set; }
    public GattProtectionLevel ReadProtectionLevel { get; set; }
    public GattProtectionLevel WriteProtectionLevel { get; set; }
    public string? UserDescription { get; set; }
}

public sealed class GattServiceProvider
{
    private const int DefaultPort = 47474;
    private readonly List<Phone> phones = [];
    private TcpListener? listener;
    private byte[] serviceData = [];

    public GattLocalService Service { get; }

    public event TypedEventHandler<GattServiceProvider, GattServiceProviderAdvertisementStatusChangedEventArgs>? AdvertisementStatusChanged;

    private GattServiceProvider(Guid uuid) => Service = new GattLocalService(uuid);

    public static Task<GattServiceProviderResult> CreateAsync(Guid serviceUuid) =>
        Task.FromResult(new GattServiceProviderResult(BluetoothError.Success, new GattServiceProvider(serviceUuid)));

    public void StartAdvertising(GattServiceProviderAdvertisingParameters parameters)
    {
        string? port = Environment.GetEnvironmentVariable("LORNENEX_BLE_PORT");
        var opened = new TcpListener(IPAddress.Loopback, string.IsNullOrEmpty(port) ? DefaultPort : int.Parse(port));
        try
        {
            opened.Start();
        }
        catch (SocketException)
        {
            SetStatus(GattServiceProviderAdvertisementStatus.Aborted, BluetoothError.ResourceInUse);
            return;
        }
        listener = opened;
        serviceData = parameters.ServiceData?.ToArray() ?? [];
        SetStatus(GattServiceProviderAdvertisementStatus.Started, BluetoothError.Success);
        _ = AcceptAsync(opened);
    }

    public void StopAdvertising()
    {
        listener?.Stop();
        listener = null;
        lock (phones)
        {
            foreach (Phone phone in phones)
                phone.Close();
        }
        SetStatus(GattServiceProviderAdvertisementStatus.Stopped, BluetoothError.Success);
    }

    /// <summary>
    /// Raised synchronously on the calling thread, so StartAdvertising and StopAdvertising return
    /// only after every handler has run.
    /// </summary>
    private void SetStatus(GattServiceProviderAdvertisementStatus status, BluetoothError error) =>
        AdvertisementStatusChanged?.Invoke(this, new GattServiceProviderAdvertisementStatusChangedEventArgs(status, error));

    private async Task AcceptAsync(TcpListener opened)
    {
        while (true)
        {
            TcpClient tcp;
            try
            {
                tcp = await opened.AcceptTcpClientAsync();
            }
            catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
            {
                return; // StopAdvertising
            }
            var phone = new Phone(tcp);
            lock (phones)
                phones.Add(phone);
            _ = Task.Run(() => Serve(phone));
        }
    }

    private void Serve(Phone phone)
    {
        List<GattLocalCharacteristic> notifying = Service.Characteristics.FindAll(c => c.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Notify));
        GattLocalCharacteristic? writable = Service.Characteristics.Find(c => c.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Write));
        try
        {
            phone.Send('A', serviceData);
            notifying.ForEach(c => c.Subscribe(phone.Client, true));
            while (phone.Receive() is (char kind, byte[] payload))
            {
                if (writable is not null && kind is 'W' or 'w' && payload.Length >= 2)
                {
                    var option = kind == 'W' ? GattWriteOption.WriteWithResponse : GattWriteOption.WriteWithoutResponse;
                    writable.Write(phone, (uint)(payload[0] << 8 | payload[1]), payload.Skip(2).ToArray(), option);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or SocketException)
        {
            // The phone has gone.
        }
        phone.Close();
        lock (phones)
            phones.Remove(phone);
        notifying.ForEach(c => c.Subscribe(phone.Client, false));
    }
}

/// <summary>One phone: a TCP connection to the stand-in radio, with the frames described above.</summary>
internal sealed class Phone
{
    private readonly TcpClient tcp;
    private readonly NetworkStream stream;

    public GattSubscribedClient Client { get; }

    public Phone(TcpClient tcp)
    {
        this.tcp = tcp;
        stream = tcp.GetStream();
        Client = new GattSubscribedClient(new GattSession(new BluetoothDeviceId("BluetoothLE#" + tcp.Client.RemoteEndPoint)), this);
    }

    public void Send(char kind, byte[] payload)
    {
        byte[] frame = [(byte)kind, (byte)(payload.Length >> 8), (byte)payload.Length, .. payload];
        lock (stream)
            stream.Write(frame, 0, frame.Length);
    }

    /// <summary>The next frame, or null when the phone has closed the connection.</summary>
    public (char Kind, byte[] Payload)? Receive()
    {
        byte[]? header = ReadExactly(3);
        byte[]? payload = header is null ? null : ReadExactly(header[1] << 8 | header[2]);
        return payload is null ? null : ((char)header![0], payload);
    }

    private byte[]? ReadExactly(int count)
    {
        var data = new byte[count];
        for (int read = 0, got; read < count; read += got)
        {
            got = stream.Read(data, read, count - read);
            if (got == 0) return null;
        }
        return data;
    }

    public void Close() => tcp.Close();
}

public sealed class GattLocalService(Guid uuid)
{
    public Guid Uuid { get; } = uuid;
    public List<GattLocalCharacteristic> Characteristics { get; } = [];

    public Task<GattLocalCharacteristicResult> CreateCharacteristicAsync(Guid characteristicUuid, GattLocalCharacteristicParameters parameters)
    {
        var characteristic = new GattLocalCharacteristic(characteristicUuid, parameters.CharacteristicProperties);
        Characteristics.Add(characteristic);
        return Task.FromResult(new GattLocalCharacteristicResult(BluetoothError.Success, characteristic));
    }
}

public sealed class GattLocalCharacteristic(Guid uuid, GattCharacteristicProperties properties)
{
    private readonly List<GattSubscribedClient> subscribed = [];

    public Guid Uuid { get; } = uuid;
    public GattCharacteristicProperties CharacteristicProperties { get; } = properties;

    public IReadOnlyList<GattSubscribedClient> SubscribedClients
    {
        get
        {
            lock (subscribed)
                return subscribed.ToArray();
        }
    }

    public event TypedEventHandler<GattLocalCharacteristic, GattWriteRequestedEventArgs>? WriteRequested;
    public event TypedEventHandler<GattLocalCharacteristic, object?>? SubscribedClientsChanged;

    public Task NotifyValueAsync(IBuffer value, GattSubscribedClient subscribedClient)
    {
        // Completes as soon as the frame is written and reports no per-client outcome, where
        // Windows returns a GattClientNotificationResult.
        subscribedClient.Phone.Send(Uuid == KlickerBle.Thumbnail ? 'T' : 'S', value.ToArray());
        return Task.CompletedTask;
    }

    internal void Subscribe(GattSubscribedClient client, bool on)
    {
        lock (subscribed)
        {
            if (on) subscribed.Add(client);
            else subscribed.Remove(client);
        }
        SubscribedClientsChanged?.Invoke(this, null);
    }

    /// <summary>Raises WriteRequested and waits until the write is handled.</summary>
    internal void Write(Phone phone, uint offset, byte[] value, GattWriteOption option)
    {
        var request = new GattWriteRequest(value.AsBuffer(), offset, option, answer =>
        {
            if (option == GattWriteOption.WriteWithResponse)
                phone.Send('R', [answer]);
        });
        var args = new GattWriteRequestedEventArgs(phone.Client.Session, request);
        WriteRequested?.Invoke(this, args);
        // Blocks this phone's serving thread until the handlers finish or complete their deferral,
        // so frames from one phone are handled one at a time.
        args.Handled.Wait();
    }
}

public sealed class GattSession(BluetoothDeviceId deviceId)
{
    public BluetoothDeviceId DeviceId { get; } = deviceId;
}

public sealed class GattSubscribedClient
{
    internal GattSubscribedClient(GattSession session, Phone phone)
    {
        Session = session;
        Phone = phone;
    }

    public GattSession Session { get; }
    /// <summary>
    /// Fixed here, while on Windows it follows the ATT MTU negotiated with each client.
    /// </summary>
    public ushort MaxNotificationSize => 182;
    internal Phone Phone { get; }
}

public sealed class GattWriteRequestedEventArgs(GattSession session, GattWriteRequest request)
{
    private readonly TaskCompletionSource<bool> deferral = new();
    private bool deferred;

    public GattSession Session { get; } = session;

    /// <summary>Done when the handlers have returned and a deferral they took is completed.</summary>
    internal Task Handled => deferred ? deferral.Task : Task.CompletedTask;

    public Deferral GetDeferral()
    {
        deferred = true;
        return new Deferral(() => deferral.TrySetResult(true));
    }

    public Task<GattWriteRequest?> GetRequestAsync() => Task.FromResult<GattWriteRequest?>(request);
}

public sealed class GattWriteRequest(IBuffer value, uint offset, GattWriteOption option, Action<byte> answer)
{
    public IBuffer Value { get; } = value;
    public uint Offset { get; } = offset;
    public GattWriteOption Option { get; } = option;

    public void Respond() => answer(0);

    public void RespondWithProtocolError(byte protocolError) => answer(protocolError);
}
