/*
 * Shows the pairing code in large type with the status and current presentation below it in a
 * fixed dialog; its button asks the model for a new code, and UpdateFrom refreshes the labels from
 * the model whenever the owner calls it.
 */
namespace Lornenex;

internal sealed class StatusForm : Form
{
    private readonly Label code = new()
    {
        AutoSize = true,
        Font = new Font("Segoe UI", 40, FontStyle.Bold),
    };

    /// <summary>
    /// A maximum width of 340 with height 0 makes the auto-sized label wrap at 340 pixels and grow
    /// downward without limit.
    /// </summary>
    private readonly Label status = new() { AutoSize = true, MaximumSize = new Size(340, 0) };
    private readonly Label presentation = new()
    {
        AutoSize = true,
        MaximumSize = new Size(340, 0),
        ForeColor = SystemColors.GrayText,
    };

    public StatusForm(AppModel model)
    {
        Text = "Lornenex";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        AutoSize = true;
        // GrowAndShrink sizes the form to its content and stops the user from resizing it.
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(20);
        Font = new Font("Segoe UI", 10);
        ShowInTaskbar = false;

        var layout = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            AutoSize = true,
            WrapContents = false,
        };

        layout.Controls.Add(new Label
        {
            Text = "Öffne Lornenex auf dem iPhone. Der Laptop erscheint in der Liste; gib dann diesen Code ein:",
            AutoSize = true,
            MaximumSize = new Size(340, 0),
        });
        layout.Controls.Add(code);
        layout.Controls.Add(status);
        layout.Controls.Add(presentation);

        var regenerate = new Button { Text = "Neuen Code erzeugen", AutoSize = true, Margin = new Padding(0, 12, 0, 0) };
        regenerate.Click += (_, _) => model.RegenerateCode();
        layout.Controls.Add(regenerate);

        var note = new Label
        {
            Text = "Lornenex läuft weiter, wenn du dieses Fenster schließt: Symbol unten rechts in der Taskleiste.",
            AutoSize = true,
            MaximumSize = new Size(340, 0),
            ForeColor = SystemColors.GrayText,
            Margin = new Padding(0, 12, 0, 0),
        };
        layout.Controls.Add(note);

        Controls.Add(layout);

        // Fills the labels once so the form shows current values before any change arrives.
        UpdateFrom(model);
    }

    public void UpdateFrom(AppModel model)
    {
        // Puts a space between characters for readability, e.g. "4821" becomes "4 8 2 1".
        code.Text = string.Join(" ", model.PairingCode.ToCharArray());
        status.Text = model.StatusLine;
        // A null presentation line becomes an empty label.
        presentation.Text = model.PresentationLine ?? "";
    }
}
