/*
 * Bridges a Bluetooth peripheral to a PowerPoint controller for paired phone or watch clients, and
 * it also supplies the status text for a Windows Forms UI. Peripheral events are posted onto the
 * UI synchronization context before they touch the client map, the snapshot or the thumbnails. A
 * client must send a Pair command with the stored code before its other commands are acted on, and
 * an unpaired client gets the unauthorized state back. While any client is paired, a 1.5-second
 * timer reads PowerPoint, and Apply broadcasts the authorized state when the snapshot differs or a
 * send is forced. Slide thumbnails are exported once per deck path and slide count, then served on
 * request by deck id.
 */
using System.Security.Cryptography;
using System.Text;

namespace Lornenex;

public sealed class AppModel : IDisposable
{
    public event Action Changed;

    public string PairingCode { get; private set; }
    public string BluetoothStatus => peripheral.Status;
    public bool BluetoothReady => peripheral.IsAdvertising;
    public string MacName { get; } = Environment.MachineName;
    public PowerPointController.Snapshot Snapshot { get; private set; } = new PowerPointController.Snapshot();

    private readonly SynchronizationContext ui;
    private readonly Settings settings;
    private readonly PeripheralService peripheral = new PeripheralService();
    private readonly PowerPointController controller = new PowerPointController();
    /// <summary>
    /// Maps a peripheral client id to its device display name, and a key's presence is what marks a
    /// client as paired.
    /// </summary>
    private readonly Dictionary<string, string> clients = new Dictionary<string, string>();
    private readonly System.Windows.Forms.Timer pollTimer = new System.Windows.Forms.Timer { Interval = 1500 };
    /// <summary>
    /// Blocks overlapping reads in Refresh, and forcePending collects force requests until the
    /// running read applies them.
    /// </summary>
    private bool busy;
    private bool forcePending;

    private const int ThumbnailWidth = 320;
    /// <summary>
    /// Holds the "path|total" key of the last deck whose export started, and readyDeck is the id
    /// sent to clients, null until every slide has exported.
    /// </summary>
    private string thumbsKey;
    private string readyDeck;
    private Dictionary<int, byte[]> thumbnails = new Dictionary<int, byte[]>();
    private CancellationTokenSource thumbsCancel;

    public AppModel()
    {
        // Falls back to a new WinForms context when the model is built outside one, so OnUi always
        // has somewhere to post.
        ui = SynchronizationContext.Current ?? new System.Windows.Forms.WindowsFormsSynchronizationContext();
        settings = Settings.Load();
        PairingCode = settings.PairingCode;
        peripheral.LocalName = MacName;
        peripheral.StatusChanged += _ => OnUi(() => Changed?.Invoke());
        peripheral.Subscribed += client => OnUi(() => Greet(client));
        peripheral.Unsubscribed += client => OnUi(() => Drop(client));
        peripheral.CommandReceived += (command, client) => OnUi(() => Handle(command, client));
        pollTimer.Tick += (_, _) => Refresh(false);
    }

    public Task StartAsync() => peripheral.StartAsync();

    // --- Für die Oberfläche ---

    public IReadOnlyCollection<string> ClientNames => clients.Values.Distinct().OrderBy(n => n).ToList();

    public string StatusLine =>
        clients.Count > 0 ? "Verbunden: " + string.Join(", ", ClientNames)
        : !BluetoothReady ? BluetoothStatus
        : "Bereit – warte auf iPhone oder Watch";

    public string PresentationLine
    {
        get
        {
            if (clients.Count == 0) return null;
            if (!Snapshot.Running) return "PowerPoint ist nicht geöffnet";
            if (Snapshot.Total == 0) return "PowerPoint: keine Präsentation offen";
            string position = Snapshot.Slide > 0 ? $"Folie {Snapshot.Slide} von {Snapshot.Total}" : $"{Snapshot.Total} Folien";
            return "PowerPoint: " + position;
        }
    }

    public void RegenerateCode()
    {
        PairingCode = Settings.NewCode();
        settings.PairingCode = PairingCode;
        settings.Save();
        // Each paired client is removed and sent the unauthorized state, so it has to pair again
        // with the new code; the keys are copied because Drop modifies the dictionary.
        foreach (string client in clients.Keys.ToList())
        {
            Drop(client);
            Greet(client);
        }
        Changed?.Invoke();
    }

    // --- Gerät meldet sich an ---

    void Greet(string client) => peripheral.Send(State(false), client);

    async void Handle(Command command, string client)
    {
        if (command.Action == CommandAction.Pair)
        {
            if (command.Code != PairingCode)
            {
                var denied = State(false);
                denied.Rejected = true;
                peripheral.Send(denied, client);
                return;
            }

            // A correct Pair from an already paired client only overwrites the name, and a blank
            // device name becomes the placeholder "Gerät".
            clients[client] = string.IsNullOrWhiteSpace(command.Device) ? "Gerät" : command.Device;
            UpdatePolling();
            // The refresh is forced so that the new client receives the authorized state even when
            // the snapshot has not changed.
            Refresh(force: true);
            Changed?.Invoke();
            return;
        }

        // Any other command from an unpaired client is answered with the unauthorized state and is
        // not performed.
        if (!clients.ContainsKey(client))
        {
            Greet(client);
            return;
        }

        if (command.Action == CommandAction.Thumbnails)
        {
            SendThumbnails(command.Deck, client);
            return;
        }

        // The action's result is broadcast straight away, and after a 500 ms pause a normal read
        // catches later changes, broadcasting only if the snapshot differs.
        var result = await controller.PerformAsync(command, Snapshot);
        Apply(result, force: true);
        await Task.Delay(500);
        Refresh(force: false);
    }

    void Drop(string client)
    {
        clients.Remove(client);
        UpdatePolling();
        Changed?.Invoke();
    }

    void SendThumbnails(string deck, string client)
    {
        // Requests for any other deck id are ignored without a reply, and this includes requests
        // made while exports are still running and readyDeck is null.
        if (deck == null || deck != readyDeck) return;
        foreach (var (slide, jpeg) in thumbnails.OrderBy(t => t.Key))
            peripheral.Send(new Thumbnail { Deck = deck, Slide = slide, Jpeg = jpeg }, client);
    }

    // --- Status ---

    void UpdatePolling() => pollTimer.Enabled = clients.Count > 0;

    // A forced refresh asked for while another runs is carried out by the running one, so a phone
    // that pairs during a poll still hears the authorized state.
    async void Refresh(bool force)
    {
        // Arguments evaluate left to right, so forcePending is read only after the await finishes;
        // for example, a Pair that arrives during a poll sets the flag, and the running read then
        // applies with force.
        forcePending |= force;
        if (busy) return;
        busy = true;
        try
        {
            Apply(await controller.ReadAsync(), forcePending);
        }
        finally
        {
            busy = false;
            forcePending = false;
        }
    }

    void Apply(PowerPointController.Snapshot result, bool force)
    {
        // The snapshot is stored and thumbnail preparation is started on every apply, even when
        // nothing is broadcast.
        bool changed = result != Snapshot;
        Snapshot = result;
        PrepareThumbnails(result);
        if (!changed && !force) return;

        var broadcast = State(true);
        foreach (string client in clients.Keys)
            peripheral.Send(broadcast, client);
        Changed?.Invoke();
    }

    // --- Vorschaubilder: einmal beim Öffnen der Datei, dann auf Zuruf ---

    async void PrepareThumbnails(PowerPointController.Snapshot snapshot)
    {
        // Putting the slide count in the key means that adding or removing a slide triggers a new
        // export. While no client is paired, thumbsKey is left unchanged, so the first apply after
        // pairing starts the export.
        string key = snapshot.Path == null ? null : $"{snapshot.Path}|{snapshot.Total}";
        if (key == thumbsKey || clients.Count == 0)
            return;

        thumbsKey = key;
        readyDeck = null;
        // Stale images are cleared before cancelling, and the earlier export loop quits after its
        // current await because it sees the cancel or a changed thumbsKey.
        thumbnails = new Dictionary<int, byte[]>();
        thumbsCancel?.Cancel();
        if (snapshot.Path == null || snapshot.Total == 0) return;

        var cancel = new CancellationTokenSource();
        thumbsCancel = cancel;
        var images = new Dictionary<int, byte[]>();
        for (int index = 1; index <= snapshot.Total; index++)
        {
            byte[] jpeg = await controller.ExportSlideAsync(snapshot.Path, index, ThumbnailWidth);
            if (cancel.IsCancellationRequested || thumbsKey != key) return;
            // A failed export abandons the whole set, and because thumbsKey already equals key,
            // nothing retries until the key changes.
            if (jpeg == null) return; // kein PowerPoint oder Export nicht möglich: still bleiben
            images[index] = jpeg;
        }

        thumbnails = images;
        // Builds the first 16 hex characters of SHA-256 over the key plus the current ticks, so
        // exporting the same file again yields a new id.
        readyDeck = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key + DateTime.UtcNow.Ticks)))[..16];
        // Forcing the apply tells every client the new Deck id.
        Apply(Snapshot, force: true);
    }

    /// <summary>
    /// The unauthorized state carries only the identity and host fields, and the session fields are
    /// added only for paired broadcasts.
    /// </summary>
    PresentationState State(bool authorized)
    {
        var state = new PresentationState
        {
            MacId = settings.MacId,
            MacName = MacName,
            Authorized = false,
            Host = "windows",
        };
        if (!authorized) return state;

        state.Authorized = true;
        state.App = Snapshot.Running ? "powerPoint" : null;
        state.Document = Snapshot.Document;
        state.IsShowing = Snapshot.IsShowing;
        state.Slide = Snapshot.Slide;
        state.Total = Snapshot.Total;
        state.Notes = Snapshot.Notes;
        state.Screen = Snapshot.Screen;
        state.CanJumpDirectly = true;
        state.Deck = readyDeck;
        return state;
    }

    /// <summary>
    /// Post queues the action without waiting, so the peripheral's event callbacks return
    /// immediately.
    /// </summary>
    void OnUi(Action action) => ui.Post(_ => action(), null);

    public void Dispose()
    {
        pollTimer.Dispose();
        peripheral.Stop();
        controller.Dispose();
    }
}
