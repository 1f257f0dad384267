// Stand-in for the laptop's Bluetooth adapter and radio (Windows.Devices.Bluetooth and
// Windows.Devices.Radios) in the net48 build under Mono: one adapter that supports LE and the
// peripheral role, with its radio switched on.
using Windows.Devices.Radios;

namespace Windows.Devices.Bluetooth
{
    public enum BluetoothError
    {
        Success,
        ResourceInUse,
    }

    public sealed class BluetoothAdapter
    {
        private static readonly BluetoothAdapter Default = new();
        private readonly Radio radio = new();

        public bool IsLowEnergySupported { get; set; } = true;
        public bool IsPeripheralRoleSupported { get; set; } = true;

        public static Task<BluetoothAdapter?> GetDefaultAsync() => Task.FromResult<BluetoothAdapter?>(Default);

        public Task<Radio?> GetRadioAsync() => Task.FromResult<Radio?>(radio);
    }

    public sealed class BluetoothDeviceId(string id)
    {
        public string Id { get; } = id;
    }
}

namespace Windows.Devices.Radios
{
    using Windows.Foundation;

    public enum RadioState
    {
        Unknown,
        On,
        Off,
        Disabled,
    }

    public sealed class Radio
    {
        public RadioState State { get; private set; } = RadioState.On;

        public event TypedEventHandler<Radio, object?>? StateChanged;
    }
}
