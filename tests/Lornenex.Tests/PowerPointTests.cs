/*
 * Runs phone commands against a PowerPoint application started on a temporary three-slide deck and
 * checks the state that comes back: slide moves, starting the show, black screen, resume and end,
 * cut notes, thumbnails, and the state without PowerPoint. Each test gets a fresh deck and
 * application from the constructor, quits it in Dispose, pairs one phone with a new Laptop, and
 * after each command waits for a state that matches a predicate.
 */
using System.Text.Json;

namespace Lornenex.Tests;

public class PowerPointTests : IDisposable
{
    /// <summary>
    /// Longer than Framing.MaxNotes by 100 characters, so the third slide's notes must arrive cut.
    /// </summary>
    private static readonly string LongNotes = new('n', Framing.MaxNotes + 100);
    /// <summary>
    /// A new folder for each test instance keeps decks apart; the file name comes back as the
    /// state's document.
    /// </summary>
    private readonly string deck = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "Vortrag.txt");
    private readonly PowerPoint.Application powerPoint;

    public PowerPointTests()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(deck)!);
        // Three sections split by ---; each section's text becomes that slide's notes, so slide 2
        // has Zahlen and slide 3 has the long notes.
        File.WriteAllText(deck, "Begrüßung\n---\nZahlen\n---\n" + LongNotes + "\n");
        powerPoint = PowerPoint.Application.Start(deck);
    }

    public void Dispose() => powerPoint.Quit();

    private static int Slide(JsonElement state) => state.GetProperty("slide").GetInt32();

    /// <summary>
    /// Asserts that the write returned 0, then waits for the first state that fits.
    /// </summary>
    private static JsonElement Send(TestPhone phone, object command, Func<JsonElement, bool> fits)
    {
        Assert.Equal(0, phone.Command(command));
        return phone.State(fits);
    }

    [Fact]
    public void NextAndGoToMoveTheSlideAndThePhoneHearsIt()
    {
        using var laptop = new Laptop();
        using var phone = laptop.Pair("Mein iPhone");

        var state = Send(phone, new { action = "next" }, s => Slide(s) == 2);
        Assert.Equal("Zahlen", state.GetProperty("notes").GetString());
        Assert.Equal("Vortrag.txt", state.GetProperty("document").GetString());
        Assert.Equal(3, Send(phone, new { action = "goTo", slide = 3 }, s => Slide(s) == 3).GetProperty("total").GetInt32());
        laptop.Until(model => model.PresentationLine == "PowerPoint: Folie 3 von 3");
    }

    [Fact]
    public void TheShowStartsGoesBlackResumesAndEnds()
    {
        using var laptop = new Laptop();
        using var phone = laptop.Pair("Mein iPhone");

        var state = Send(phone, new { action = "startFromBeginning" }, s => s.GetProperty("isShowing").GetBoolean());
        Assert.Equal(1, Slide(state));
        Send(phone, new { action = "next" }, s => Slide(s) == 2);
        Send(phone, new { action = "blackScreen" }, s => s.GetProperty("screen").GetString() == "black");
        state = Send(phone, new { action = "resume" }, s => s.GetProperty("screen").GetString() == "normal");
        Assert.Equal(2, Slide(state));
        Send(phone, new { action = "end" }, s => !s.GetProperty("isShowing").GetBoolean());
    }

    [Fact]
    public void LongNotesArriveCut()
    {
        using var laptop = new Laptop();
        using var phone = laptop.Pair("Mein iPhone");

        var state = Send(phone, new { action = "last" }, s => Slide(s) == 3);
        // Exactly the first MaxNotes characters remain.
        Assert.Equal(LongNotes.Substring(0, Framing.MaxNotes), state.GetProperty("notes").GetString());
    }

    [Fact]
    public void ThumbnailsComeOnlyForTheDeckOfTheState()
    {
        using var laptop = new Laptop();
        using var phone = laptop.Pair("Mein iPhone");
        string id = phone.State(s => s.TryGetProperty("deck", out _)).GetProperty("deck").GetString()!;

        // A request that names another deck yields no thumbnails, so the next three T messages
        // must all belong to id, in slide order.
        phone.Command(new { action = "thumbnails", deck = "anderes" });
        phone.Command(new { action = "thumbnails", deck = id });
        for (int slide = 1; slide <= 3; slide++)
        {
            var thumbnail = phone.Message('T');
            Assert.Equal(id, thumbnail.GetProperty("deck").GetString());
            Assert.Equal(slide, thumbnail.GetProperty("slide").GetInt32());
            using var image = Image.FromStream(new MemoryStream(thumbnail.GetProperty("jpeg").GetBytesFromBase64()));
            Assert.Equal(new Size(320, 180), image.Size);
        }
    }

    [Fact]
    public void WithoutPowerPointTheStateSaysSo()
    {
        // Quitting before the laptop starts means the first state has no app property.
        powerPoint.Quit();
        using var laptop = new Laptop();
        using var phone = laptop.Pair(null);

        Assert.False(phone.Last.TryGetProperty("app", out _));
        laptop.Until(model => model.PresentationLine == "PowerPoint ist nicht geöffnet");
    }
}
