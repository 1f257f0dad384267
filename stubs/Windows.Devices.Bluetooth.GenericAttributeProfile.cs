// Stand-in for the Bluetooth LE GATT server of Windows
// (Windows.Devices.Bluetooth.GenericAttributeProfile) in the net48 build under Mono: creating the
// provider and its characteristics succeeds, and advertising starts at once.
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
    public GattLocalService Service { get; }

    public event TypedEventHandler<GattServiceProvider, GattServiceProviderAdvertisementStatusChangedEventArgs>? AdvertisementStatusChanged;

    private GattServiceProvider(Guid uuid) => Service = new GattLocalService(uuid);

    public static Task<GattServiceProviderResult> CreateAsync(Guid serviceUuid) =>
        Task.FromResult(new GattServiceProviderResult(BluetoothError.Success, new GattServiceProvider(serviceUuid)));

    public void StartAdvertising(GattServiceProviderAdvertisingParameters parameters) =>
        SetStatus(GattServiceProviderAdvertisementStatus.Started, BluetoothError.Success);

    public void StopAdvertising() => SetStatus(GattServiceProviderAdvertisementStatus.Stopped, BluetoothError.Success);

    private void SetStatus(GattServiceProviderAdvertisementStatus status, BluetoothError error) =>
        AdvertisementStatusChanged?.Invoke(this, new GattServiceProviderAdvertisementStatusChangedEventArgs(status, error));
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
    public Guid Uuid { get; } = uuid;
    public GattCharacteristicProperties CharacteristicProperties { get; } = properties;
    public IReadOnlyList<GattSubscribedClient> SubscribedClients { get; } = [];

    public event TypedEventHandler<GattLocalCharacteristic, GattWriteRequestedEventArgs>? WriteRequested;
    public event TypedEventHandler<GattLocalCharacteristic, object?>? SubscribedClientsChanged;

    public Task NotifyValueAsync(IBuffer value, GattSubscribedClient subscribedClient) => Task.CompletedTask;
}

public sealed class GattSession(BluetoothDeviceId deviceId)
{
    public BluetoothDeviceId DeviceId { get; } = deviceId;
}

public sealed class GattSubscribedClient(GattSession session, ushort maxNotificationSize)
{
    public GattSession Session { get; } = session;
    public ushort MaxNotificationSize { get; } = maxNotificationSize;
}

public sealed class GattWriteRequestedEventArgs(GattSession session, GattWriteRequest request, Action completed)
{
    public GattSession Session { get; } = session;

    public Deferral GetDeferral() => new(completed);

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
