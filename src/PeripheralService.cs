/*
 * Turns this machine into a Bluetooth LE GATT peripheral. StartAsync checks the default adapter
 * and its radio, and then PublishAsync creates the service with one writable command
 * characteristic and two notify characteristics and starts advertising. Writes to the command
 * characteristic are reassembled per device and raised through CommandReceived once they decode.
 * Subscriptions to the state characteristic create or dispose one Sender per device id, and each
 * Sender runs its own background loop that notifies the newest state before queued thumbnails. The
 * senders and partialWrites dictionaries are touched from several event handlers and are guarded
 * by the gate lock.
 */
using System.Reflection;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using Windows.Devices;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Radios;
using Windows.Foundation;
using Windows.Foundation.Metadata;
using Windows.Storage.Streams;

namespace Lornenex;

/// <summary>
/// Der Fernbedienungs-Sender: macht diesen Rechner per Bluetooth LE zum Gerät,
/// das die iPhone-App findet.
///
/// Voraussetzung ist die *Peripherie*-Rolle der Bluetooth-Hardware. Fehlt sie,
/// bekommt der Aufrufer eine verständliche Meldung statt eines toten Schalters.
/// </summary>
public sealed class PeripheralService
{
    /// <summary>
    /// Read only inside TrySetServiceData, so a change takes effect at the next StartAdvertising
    /// call, such as the retry after an abort.
    /// </summary>
    public string LocalName { get; set; } = "Windows";

    /// <summary>Ein Befehl und die ID des Geräts, von dem er kam.</summary>
    public event Action<Command, string>? CommandReceived;
    /// <summary>
    /// The string is the device id from Session.DeviceId.Id, the same key that Send expects.
    /// </summary>
    public event Action<string>? Subscribed;
    public event Action<string>? Unsubscribed;
    public event Action<string>? StatusChanged;
    /// <summary>
    /// Set only from the advertisement status callback and from Stop, not when StartAdvertising is
    /// called.
    /// </summary>
    public bool IsAdvertising { get; private set; }
    public string Status { get; private set; } = "Bluetooth wird vorbereitet …";

    /// <summary>
    /// Null means nothing is published; OnRadioChanged uses this to decide whether to publish
    /// again, and Stop resets it.
    /// </summary>
    private GattServiceProvider? provider;
    private GattLocalCharacteristic? commandCharacteristic;
    private GattLocalCharacteristic? stateCharacteristic;
    private GattLocalCharacteristic? thumbnailCharacteristic;
    /// <summary>
    /// One Sender per subscribed device id, read and changed only under gate.
    /// </summary>
    private readonly Dictionary<string, Sender> senders = new();
    /// <summary>
    /// Unfinished command bytes per device id, dropped after a successful decode or a rejected
    /// write.
    /// </summary>
    private readonly Dictionary<string, MemoryStream> partialWrites = new();
    /// <summary>
    /// Write, subscription and Send calls can run on different threads, so both dictionaries share
    /// this lock.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Starts true and is switched off after the first Aborted status, so later starts advertise
    /// without the name payload.
    /// </summary>
    private bool withServiceData = true;

    /// <summary>Größte Länge eines GATT-Attributwerts laut Bluetooth-Kernspezifikation.</summary>
    private const int MaxAttributeLength = 512;

    /// <summary>
    /// Prüft Adapter, Peripherie-Rolle, Bluetooth-Schalter und startet.
    /// </summary>
    public async Task StartAsync()
    {
        // Each failed check returns early with a status and leaves provider null, so nothing is
        // published.
        BluetoothAdapter? adapter = await BluetoothAdapter.GetDefaultAsync();
        if (adapter is null)
        {
            SetStatus("Kein Bluetooth-Adapter gefunden.");
            return;
        }

        if (!adapter.IsLowEnergySupported)
        {
            SetStatus("Dieser Bluetooth-Adapter kann kein Bluetooth Low Energy.");
            return;
        }

        if (!adapter.IsPeripheralRoleSupported)
        {
            SetStatus("Dieser Bluetooth-Adapter kann nicht als Gerät für das iPhone auftreten "
                + "(Peripherie-Rolle fehlt). Nimm das PowerPoint-Add-in oder einen anderen Laptop.");
            return;
        }

        // Der Status folgt dem Bluetooth-Schalter.
        Radio? radio = await adapter.GetRadioAsync();
        if (radio is not null)
        {
            // Hooked before the state check so that switching Bluetooth on later still publishes
            // even though this start returns early; with no radio object, publishing goes ahead
            // unwatched.
            radio.StateChanged += (r, _) => OnRadioChanged(r.State);
            if (radio.State != RadioState.On)
            {
                SetStatus("Bluetooth ist aus. Schalte es in den Windows-Einstellungen ein.");
                return;
            }
        }

        await PublishAsync();
    }

    /// <summary>Startet beim Einschalten neu und hält beim Ausschalten an.</summary>
    private async void OnRadioChanged(RadioState state)
    {
        // The provider check keeps a second service from being created when On is reported while
        // one is already published.
        if (state == RadioState.On && provider is null)
        {
            await PublishAsync();
        }

        if (state != RadioState.On)
        {
            Stop();
            SetStatus("Bluetooth ist aus. Schalte es in den Windows-Einstellungen ein.");
        }
    }

    private async Task PublishAsync()
    {
        // A failure leaves provider null, so the next radio On tries again.
        GattServiceProviderResult result = await GattServiceProvider.CreateAsync(KlickerBle.Service);
        if (result.Error != BluetoothError.Success)
        {
            SetStatus($"Bluetooth-Dienst nicht möglich ({result.Error}).");
            return;
        }

        // Assigned before the characteristics because CreateCharacteristicAsync dereferences
        // provider.
        provider = result.ServiceProvider;

        commandCharacteristic = await CreateCharacteristicAsync(KlickerBle.Command, new()
        {
            CharacteristicProperties = GattCharacteristicProperties.Write,
            WriteProtectionLevel = GattProtectionLevel.Plain,
            UserDescription = "Befehl",
        });

        stateCharacteristic = await CreateCharacteristicAsync(KlickerBle.State, new()
        {
            CharacteristicProperties = GattCharacteristicProperties.Notify,
            ReadProtectionLevel = GattProtectionLevel.Plain,
            UserDescription = "Stand",
        });

        thumbnailCharacteristic = await CreateCharacteristicAsync(KlickerBle.Thumbnail, new()
        {
            CharacteristicProperties = GattCharacteristicProperties.Notify,
            ReadProtectionLevel = GattProtectionLevel.Plain,
            UserDescription = "Vorschaubild",
        });

        // All three are needed because every Sender is handed both notify characteristics.
        if (commandCharacteristic is null || stateCharacteristic is null || thumbnailCharacteristic is null)
        {
            SetStatus("Bluetooth-Merkmale konnten nicht angelegt werden.");
            return;
        }

        // Handlers are attached before StartAdvertising so that the first status change and the
        // first write are not missed.
        commandCharacteristic.WriteRequested += OnWriteRequested;
        stateCharacteristic.SubscribedClientsChanged += (_, _) => SyncSubscribers();
        provider.AdvertisementStatusChanged += OnAdvertisementStatusChanged;
        StartAdvertising();
    }

    private async Task<GattLocalCharacteristic?> CreateCharacteristicAsync(Guid uuid, GattLocalCharacteristicParameters parameters)
    {
        GattLocalCharacteristicResult result = await provider!.Service.CreateCharacteristicAsync(uuid, parameters);
        // Any error collapses to null, so the caller can only report a generic failure.
        return result.Error == BluetoothError.Success ? result.Characteristic : null;
    }

    private void StartAdvertising()
    {
        GattServiceProviderAdvertisingParameters parameters = new()
        {
            IsConnectable = true,
            IsDiscoverable = true,
        };
        if (withServiceData)
        {
            TrySetServiceData(parameters);
        }
        // The outcome arrives later through OnAdvertisementStatusChanged, not as a return value.
        provider!.StartAdvertising(parameters);
    }

    /// <summary>
    /// Setzt den auf höchstens 12 Bytes gekürzten Namen als Werbe-Nutzdaten, sofern
    /// diese Windows-Version die Eigenschaft kennt. Ein angeschnittenes UTF-8-Zeichen
    /// wird dabei weggelassen.
    /// </summary>
    private void TrySetServiceData(GattServiceProviderAdvertisingParameters parameters)
    {
        Type advertisingParameters = typeof(GattServiceProviderAdvertisingParameters);
        // The property is checked at run time and set by reflection, so the code never binds to it
        // directly; where it is absent, advertising starts without the name.
        if (!ApiInformation.IsPropertyPresent(advertisingParameters.FullName!, "ServiceData"))
        {
            return;
        }

        PropertyInfo? serviceData = parameters.GetType().GetProperty("ServiceData", BindingFlags.Instance | BindingFlags.Public);
        if (serviceData is null)
        {
            return;
        }

        byte[] nameBytes = Encoding.UTF8.GetBytes(LocalName);
        // Caps the payload at 12 bytes; for example, "Windows" is 7 bytes and is kept whole.
        int length = Math.Min(nameBytes.Length, 12);
        // While the first byte left out is a UTF-8 continuation byte (10xxxxxx), the cut is inside a
        // character, so step back to its lead byte. Example: "Präsentation" is 13 bytes; a cut at 12
        // keeps whole characters, but a cut inside "ä" (C3 A4) would leave C3 alone.
        while (length > 0 && length < nameBytes.Length && (nameBytes[length] & 0xC0) == 0x80)
        {
            length--;
        }

        // Copies only the kept bytes into a new array and wraps it as the buffer the property
        // takes.
        serviceData.SetValue(parameters, nameBytes.AsSpan(0, length).ToArray().AsBuffer());
    }

    private void OnAdvertisementStatusChanged(GattServiceProvider sender, GattServiceProviderAdvertisementStatusChangedEventArgs args)
    {
        switch (args.Status)
        {
            case GattServiceProviderAdvertisementStatus.Started:
            // Advertising with partial data still counts as ready.
            case GattServiceProviderAdvertisementStatus.StartedWithoutAllAdvertisementData:
                IsAdvertising = true;
                SetStatus("Bluetooth bereit");
                break;

            case GattServiceProviderAdvertisementStatus.Aborted:
                IsAdvertising = false;
                // Only the first abort triggers a retry; after that withServiceData is false, so a
                // second abort reports the error.
                if (withServiceData)
                {
                    // Zweiter Versuch ohne die Namens-Erweiterung.
                    withServiceData = false;
                    StartAdvertising();
                }
                else
                {
                    SetStatus($"Bluetooth-Werbung abgebrochen ({args.Error}).");
                }
                break;

            case GattServiceProviderAdvertisementStatus.Stopped:
                IsAdvertising = false;
                SetStatus("Bluetooth-Werbung gestoppt");
                break;
        }
    }

    public void Stop()
    {
        try
        {
            // Exceptions are swallowed so that the provider and senders are cleared even when
            // stopping fails.
            provider?.StopAdvertising();
        }
        catch
        {
        }

        // Clearing provider lets OnRadioChanged publish again when the radio comes back on.
        provider = null;
        IsAdvertising = false;
        lock (gate)
        {
            foreach (Sender sender in senders.Values)
            {
                // Disposing cancels the Sender's background loop.
                sender.Dispose();
            }
            senders.Clear();
        }
    }

    /// <summary>
    /// Ein Befehl kann in mehreren Schreibvorgängen ankommen. Die Teile werden pro Gerät
    /// an ihrem Offset gesammelt; erst wenn sich das Ganze lesen lässt, wird der Befehl gemeldet.
    /// </summary>
    private async void OnWriteRequested(GattLocalCharacteristic sender, GattWriteRequestedEventArgs args)
    {
        using Deferral deferral = args.GetDeferral();
        // The deferral is held across the awaits and completed by the using on every return path.
        GattWriteRequest? request = await args.GetRequestAsync();
        if (request is null)
        {
            return;
        }

        string teilnehmer = args.Session.DeviceId.Id;
        byte[] chunk = request.Value.ToArray();
        byte[] bisher = [];
        byte? fehler = null;
        lock (gate)
        {
            // Offset 0 always starts a fresh buffer, discarding any leftovers from an earlier
            // incomplete command.
            if (request.Offset == 0 || !partialWrites.TryGetValue(teilnehmer, out MemoryStream? stream))
            {
                stream = new MemoryStream();
                partialWrites[teilnehmer] = stream;
            }

            // An offset past the current end would leave a gap; for example, a 20-byte buffer and
            // offset 40 give InvalidOffset.
            if (request.Offset > stream.Length)
            {
                fehler = GattProtocolError.InvalidOffset;
            }
            else if (request.Offset + chunk.Length > MaxAttributeLength)
            {
                fehler = GattProtocolError.InvalidAttributeValueLength;
            }

            if (fehler is null)
            {
                // Writing at an earlier offset overwrites in place and keeps any longer tail; 10
                // bytes at offset 10 into a 30-byte buffer leave it 30 bytes long.
                stream.Position = request.Offset;
                stream.Write(chunk);
                // A snapshot is taken under the lock so that decoding can run outside it.
                bisher = stream.ToArray();
            }
            else
            {
                // A rejected write drops the whole buffer, so the client has to resend from offset
                // 0.
                partialWrites.Remove(teilnehmer);
            }
        }

        if (fehler is not null)
        {
            // A write without response gets no reply, so the rejection goes unreported to the
            // client.
            if (request.Option == GattWriteOption.WriteWithResponse)
            {
                request.RespondWithProtocolError(fehler.Value);
            }
            return;
        }

        // Each accepted chunk is acknowledged before decoding, whether or not the command is
        // complete yet.
        if (request.Option == GattWriteOption.WriteWithResponse)
        {
            request.Respond();
        }

        Command? command = Json.Decode<Command>(bisher);
        // A null result keeps the buffer, and later chunks are appended to it.
        if (command is null)
        {
            return;
        }

        lock (gate)
        {
            // Cleared after a successful decode so that the next command starts empty.
            partialWrites.Remove(teilnehmer);
        }
        CommandReceived?.Invoke(command, teilnehmer);
    }

    /// <summary>
    /// Gleicht die Sender mit den Geräten ab, die den Stand abonniert haben: neue bekommen
    /// einen Sender, gegangene werden entfernt.
    /// </summary>
    private void SyncSubscribers()
    {
        Dictionary<string, GattSubscribedClient> current = [];
        // TryAdd keeps the first client when a device id appears twice.
        foreach (GattSubscribedClient client in stateCharacteristic?.SubscribedClients ?? [])
        {
            current.TryAdd(client.Session.DeviceId.Id, client);
        }

        List<string> neue = [];
        List<string> gegangen = [];
        lock (gate)
        {
            foreach ((string id, GattSubscribedClient client) in current)
            {
                if (!senders.ContainsKey(id))
                {
                    // The constructor starts the Sender's background loop at once.
                    senders[id] = new Sender(client, stateCharacteristic!, thumbnailCharacteristic!);
                    neue.Add(id);
                }
            }

            // The ToList copy allows removal from senders while iterating.
            foreach (string id in senders.Keys.Where(id => !current.ContainsKey(id)).ToList())
            {
                senders[id].Dispose();
                senders.Remove(id);
                gegangen.Add(id);
            }
        }

        // Events are raised after the lock is released, with departures reported before arrivals.
        foreach (string id in gegangen)
        {
            Unsubscribed?.Invoke(id);
        }
        foreach (string id in neue)
        {
            Subscribed?.Invoke(id);
        }
    }

    public void Send(PresentationState state, string client)
    {
        Sender? sender;
        lock (gate)
        {
            // An unknown client id leaves sender null, and the message is dropped.
            senders.TryGetValue(client, out sender);
        }
        // Encoding happens outside the lock; a state replaces any state not yet sent.
        sender?.SetState(Json.Encode(state));
    }

    public void Send(Thumbnail thumbnail, string client)
    {
        Sender? sender;
        lock (gate)
        {
            senders.TryGetValue(client, out sender);
        }
        // Thumbnails are queued, unlike state, so each one is sent in order.
        sender?.Enqueue(Json.Encode(thumbnail));
    }

    private void SetStatus(string status)
    {
        Status = status;
        // Raised on whichever thread called SetStatus.
        StatusChanged?.Invoke(status);
    }

    /// <summary>Ein Empfänger mit eigener Sendeschlange.</summary>
    private sealed class Sender : IDisposable
    {
        private readonly GattSubscribedClient client;
        private readonly GattLocalCharacteristic state;
        private readonly GattLocalCharacteristic thumbnail;
        /// <summary>
        /// A single slot, so only the newest state waits to be sent.
        /// </summary>
        private byte[]? pendingState;
        private readonly object gate = new();
        private readonly Queue<byte[]> thumbnails = new();
        /// <summary>
        /// Each SetState or Enqueue releases once, but one wake-up drains everything, so surplus
        /// counts only cause empty passes.
        /// </summary>
        private readonly SemaphoreSlim signal = new(0);
        private readonly CancellationTokenSource cancel = new();

        public Sender(GattSubscribedClient client, GattLocalCharacteristic state, GattLocalCharacteristic thumbnail)
        {
            this.client = client;
            this.state = state;
            this.thumbnail = thumbnail;
            // The loop runs untracked until Dispose cancels it.
            _ = Task.Run(RunAsync);
        }

        /// <summary>Der Zustand wird ersetzt statt gestaut – nur der letzte zählt.</summary>
        public void SetState(byte[] data)
        {
            lock (gate)
            {
                pendingState = data;
            }
            signal.Release();
        }

        public void Enqueue(byte[] data)
        {
            lock (gate)
            {
                thumbnails.Enqueue(data);
            }
            signal.Release();
        }

        private async Task RunAsync()
        {
            while (!cancel.IsCancellationRequested)
            {
                try
                {
                    await signal.WaitAsync(cancel.Token);
                }
                catch (OperationCanceledException)
                {
                    break;
                }

                // State is checked first on each pass, so a new state goes out after the current
                // message, ahead of queued thumbnails.
                while (true)
                {
                    byte[]? message = null;
                    GattLocalCharacteristic? target = null;
                    lock (gate)
                    {
                        if (pendingState is not null)
                        {
                            message = pendingState;
                            pendingState = null;
                            target = state;
                        }
                        else if (thumbnails.Count > 0)
                        {
                            message = thumbnails.Dequeue();
                            target = thumbnail;
                        }
                    }
                    if (message is null)
                    {
                        break;
                    }

                    // Awaited outside the lock so that SetState and Enqueue are not blocked while
                    // sending.
                    await SendChunksAsync(message, target!);
                }
            }
        }

        private async Task SendChunksAsync(byte[] message, GattLocalCharacteristic target)
        {
            // Example: a reported size of 0 gives chunks of 20 bytes, and 185 gives chunks of 185
            // bytes.
            int happengross = Math.Max((int)client.MaxNotificationSize, 20);
            foreach (byte[] chunk in Framing.Chunks(message, happengross))
            {
                // Checked between chunks so that Dispose stops a message partway through.
                if (cancel.IsCancellationRequested)
                {
                    return;
                }
                try
                {
                    await target.NotifyValueAsync(chunk.AsBuffer(), client);
                }
                catch
                {
                    // Dieser Empfänger ist weg.
                    return;
                }
            }
        }

        public void Dispose()
        {
            // Cancel ends a pending WaitAsync with an exception, and the loop condition stops it
            // after draining.
            cancel.Cancel();
            signal.Release();
        }
    }
}
