// Stand-in for the laptop's Bluetooth adapter and radio (Windows.Devices.Bluetooth and
// Windows.Devices.Radios) in the net48 build under Mono: one adapter that supports LE and the
// peripheral role. Its radio starts as LORNENEX_BLE_RADIO says (on or off; on when unset); in-process
// code can switch it while running and set the adapter's LE and peripheral support.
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
        private readonly Radio radio = new();

        /// <summary>The machine's adapter; in-process code, as tests do, may plug in another.</summary>
        public static BluetoothAdapter? Default { get; set; } = new();

        public bool IsLowEnergySupported { get; set; } = true;
        public bool IsPeripheralRoleSupported { get; set; } = true;

        public static Task<BluetoothAdapter?> GetDefaultAsync() => Task.FromResult(Default);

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
        public RadioState State { get; private set; } =
            Environment.GetEnvironmentVariable("LORNENEX_BLE_RADIO") == "off" ? RadioState.Off : RadioState.On;

        public event TypedEventHandler<Radio, object?>? StateChanged;

        public Task SetStateAsync(RadioState value)
        {
            State = value;
            StateChanged?.Invoke(this, null);
            return Task.CompletedTask;
        }
    }
}
