/*
 * Runs the app as a notification-area icon: it owns the AppModel and the optional StatusForm, and
 * redraws the menu, tooltip and form from the model whenever its Changed event fires. The
 * constructor starts reading the autostart state and starting the model without awaiting either;
 * once the model has started, the status form opens. Quit hides the icon, disposes the model and
 * ends the message loop.
 */
using System.Diagnostics;

namespace Lornenex;

internal sealed class TrayContext : ApplicationContext
{
    private readonly AppModel model;
    private readonly NotifyIcon icon;
    private readonly ToolStripMenuItem codeItem;
    private readonly ToolStripMenuItem statusItem;
    private readonly ToolStripMenuItem presentationItem;
    private readonly ToolStripMenuItem autostartItem;
    private StatusForm? form;
    /// <summary>
    /// True while InitAutostartAsync writes Checked, so the CheckedChanged handler does not treat
    /// that as a user click.
    /// </summary>
    private bool loadingAutostart;

    public TrayContext()
    {
        model = new AppModel();

        // Disabled items act as read-only information lines in the menu.
        codeItem = new ToolStripMenuItem { Enabled = false };
        statusItem = new ToolStripMenuItem { Enabled = false };
        presentationItem = new ToolStripMenuItem { Enabled = false };

        autostartItem = new ToolStripMenuItem("Mit Windows starten")
        {
            CheckOnClick = true,
        };

        var menu = new ContextMenuStrip();
        var title = new ToolStripMenuItem("Lornenex") { Enabled = false };
        title.Font = new Font(title.Font, FontStyle.Bold);
        menu.Items.Add(title);
        menu.Items.Add(codeItem);
        menu.Items.Add(statusItem);
        menu.Items.Add(presentationItem);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Code anzeigen …", null, (_, _) => ShowForm());
        menu.Items.Add("Neuen Code erzeugen", null, (_, _) => model.RegenerateCode());
        menu.Items.Add(autostartItem);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Hilfe im Web", null,
            static (_, _) => OpenHelp());
        menu.Items.Add("Beenden", null, (_, _) => Quit());

        icon = new NotifyIcon
        {
            Icon = LoadIcon(),
            Text = "Lornenex",
            ContextMenuStrip = menu,
            Visible = true,
        };
        icon.MouseClick += (_, e) =>
        {
            if (e.Button == MouseButtons.Left)
                ShowForm();
        };

        // Skips the write while InitAutostartAsync sets Checked from the stored state, so loading
        // does not write the setting back. After a write the state is read back, as the system or
        // the user may have refused it.
        autostartItem.CheckedChanged += async (_, _) =>
        {
            if (!loadingAutostart)
            {
                await Autostart.SetAsync(autostartItem.Checked);
                await InitAutostartAsync();
            }
        };

        // Not awaited, so the constructor returns and the message loop can start while both run.
        InitAutostartAsync();
        model.Changed += Update;

        Update();
        StartAsync();
    }

    private async Task StartAsync()
    {
        await model.StartAsync();
        Update();
        ShowForm();
    }

    private async Task InitAutostartAsync()
    {
        loadingAutostart = true;
        try
        {
            // Setting Checked raises CheckedChanged, which sees loadingAutostart set and writes
            // nothing.
            autostartItem.Checked = await Autostart.IsEnabledAsync();
        }
        catch
        {
            // If the state cannot be read, the item is disabled so it cannot be toggled.
            autostartItem.Enabled = false;
        }
        finally
        {
            loadingAutostart = false;
        }
    }

    private void Update()
    {
        codeItem.Text = "Kopplungscode: " + model.PairingCode;
        statusItem.Text = model.StatusLine;

        var presentation = model.PresentationLine;
        presentationItem.Text = presentation ?? "";
        // Hides the line entirely when there is no presentation instead of showing an empty item.
        presentationItem.Visible = presentation is not null;

        var tip = "Lornenex – Code " + model.PairingCode + "\n" + model.StatusLine;
        // NotifyIcon.Text throws on text of 64 characters or more, so the tooltip is cut to 63.
        icon.Text = tip.Length > 63 ? tip[..63] : tip;

        // Does nothing while no status form is open.
        form?.UpdateFrom(model);
    }

    private void ShowForm()
    {
        // FormClosed clears the field, and the IsDisposed check also catches a disposed form, so a
        // new form is built whenever the old one is gone.
        if (form is null || form.IsDisposed)
        {
            form = new StatusForm(model);
            form.FormClosed += (_, _) => form = null;
        }
        form.UpdateFrom(model);
        form.Show();
        // Activate brings an already open form to the front.
        form.Activate();
    }

    private static void OpenHelp()
    {
        try
        {
            // A failure to open the browser is ignored.
            Process.Start(new ProcessStartInfo("https://support.example/lornenex") { UseShellExecute = true });
        }
        catch
        {
        }
    }

    private void Quit()
    {
        // Hiding the icon first stops it lingering in the notification area after exit.
        icon.Visible = false;
        model.Dispose();
        ExitThread();
    }

    private static Icon LoadIcon()
    {
        using var stream = typeof(TrayContext).Assembly.GetManifestResourceStream("Lornenex.ico");
        // Falls back to the system application icon when the resource is missing; otherwise the
        // small-icon size is picked from the icon file.
        return stream is null ? SystemIcons.Application : new Icon(stream, SystemInformation.SmallIconSize);
    }
}
