// Stand-in for PowerPoint (a host program) in the net48 build under Mono: the members of its object
// model that src/PowerPointController.cs calls, under PowerPoint's own names and constant values. A deck
// is a text file whose slides are separated by lines "---", each slide's text being its notes. When the
// program starts with LORNENEX_POWERPOINT naming a deck, it opens it and registers itself as the running
// "PowerPoint.Application" (stubs/ole32.c); without that setting no PowerPoint runs.
using System.Drawing.Imaging;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace PowerPoint;

public sealed class Application
{
    private uint registration;

    public Items<Presentation> Presentations { get; } = new();
    public Items<SlideShowWindow> SlideShowWindows { get; } = new();
    public Presentation ActivePresentation => Presentations[Presentations.Count];
    public DocumentWindow ActiveWindow => ActivePresentation.Window;

    [ModuleInitializer]
    internal static void StartFromSetting()
    {
        string? deck = Environment.GetEnvironmentVariable("LORNENEX_POWERPOINT");
        if (!string.IsNullOrEmpty(deck))
            Start(deck);
    }

    /// <summary>Starts PowerPoint with the deck open and registers it as running.</summary>
    public static Application Start(string deck)
    {
        var application = new Application();
        application.Presentations.Add(new Presentation(application, deck));
        CLSIDFromProgID("PowerPoint.Application", out Guid clsid);
        RegisterActiveObject(application, ref clsid, 0, out application.registration);
        return application;
    }

    /// <summary>
    /// Only revokes the registration, so presentations stay open; PowerPoint's Quit closes the
    /// application.
    /// </summary>
    public void Quit() => RevokeActiveObject(registration, IntPtr.Zero);

    [DllImport("ole32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
    private static extern void CLSIDFromProgID(string progId, out Guid clsid);

    [DllImport("oleaut32.dll", PreserveSig = false)]
    private static extern void RegisterActiveObject([MarshalAs(UnmanagedType.IUnknown)] object unknown, ref Guid clsid, uint flags, out uint registration);

    [DllImport("oleaut32.dll", PreserveSig = false)]
    private static extern void RevokeActiveObject(uint registration, IntPtr reserved);
}

/// <summary>PowerPoint's collections count from 1.</summary>
public sealed class Items<T>
{
    private readonly List<T> items = [];

    public int Count => items.Count;
    public T this[int index] => items[index - 1];

    internal void Add(T item) => items.Add(item);
    internal void Remove(T item) => items.Remove(item);
}

public sealed class Presentation
{
    internal Presentation(Application application, string deck)
    {
        Application = application;
        FullName = Path.GetFullPath(deck);
        Name = Path.GetFileName(deck);
        string[] texts = Regex.Split(File.ReadAllText(deck), @"^---\s*$", RegexOptions.Multiline);
        for (int index = 0; index < texts.Length; index++)
            Slides.Add(new Slide(index + 1, texts[index].Trim()));
        SlideShowSettings = new SlideShowSettings(this);
        Window = new DocumentWindow(this);
    }

    internal Application Application { get; }
    internal DocumentWindow Window { get; }
    public string Name { get; }
    public string FullName { get; }
    public Items<Slide> Slides { get; } = new();
    public SlideShowSettings SlideShowSettings { get; }
    public PageSetup PageSetup { get; } = new();
}

public sealed class PageSetup
{
    /// <summary>
    /// Fixed at 960 by 540, where PowerPoint reports the open deck's own slide size in points.
    /// </summary>
    public float SlideWidth => 960;
    public float SlideHeight => 540;
}

public sealed class Slide(int index, string notes)
{
    public int SlideIndex => index;
    public NotesPage NotesPage { get; } = new(notes);

    /// <summary>A plain image of the slide: white, with a bar as wide as its place in the deck.</summary>
    public void Export(string FileName, string FilterName, int ScaleWidth, int ScaleHeight)
    {
        // FilterName is ignored and a JPEG is always written, unlike PowerPoint, which exports in
        // the format the filter names.
        using var image = new Bitmap(ScaleWidth, ScaleHeight);
        using (var graphics = Graphics.FromImage(image))
        {
            graphics.Clear(Color.White);
            graphics.FillRectangle(Brushes.SteelBlue, 0, 0, ScaleWidth * index / 10 + 8, ScaleHeight / 6);
        }
        image.Save(FileName, ImageFormat.Jpeg);
    }
}

public sealed class NotesPage(string notes)
{
    public Shapes Shapes { get; } = new(notes);
}

public sealed class Shapes
{
    /// <summary>A notes page holds the slide's image, then the notes' body.</summary>
    internal Shapes(string notes)
    {
        Placeholders.Add(new Shape(""));
        Placeholders.Add(new Shape(notes));
    }

    public Items<Shape> Placeholders { get; } = new();
}

public sealed class Shape(string text)
{
    public TextFrame TextFrame { get; } = new(text);
}

public sealed class TextFrame(string text)
{
    public TextRange TextRange { get; } = new(text);
}

public sealed class TextRange(string text)
{
    public string Text { get; set; } = text;
}

public sealed class DocumentWindow(Presentation presentation)
{
    public EditingView View { get; } = new(presentation);
}

public sealed class EditingView(Presentation presentation)
{
    private int current = 1;

    public Slide Slide => presentation.Slides[current];

    public void GotoSlide(int index) => current = presentation.Slides[index].SlideIndex;
}

public sealed class SlideShowSettings(Presentation presentation)
{
    public const int ppShowAll = 1;
    public const int ppShowSlideRange = 2;

    public int RangeType { get; set; } = ppShowAll;
    public int StartingSlide { get; set; } = 1;
    public int EndingSlide { get; set; } = 1;

    public SlideShowWindow Run()
    {
        bool range = RangeType == ppShowSlideRange;
        var window = new SlideShowWindow(presentation, range ? StartingSlide : 1, range ? EndingSlide : presentation.Slides.Count);
        presentation.Application.SlideShowWindows.Add(window);
        return window;
    }
}

public sealed class SlideShowWindow
{
    internal SlideShowWindow(Presentation presentation, int first, int last)
    {
        Presentation = presentation;
        View = new SlideShowView(this, first, last);
    }

    public Presentation Presentation { get; }
    public SlideShowView View { get; }
}

public sealed class SlideShowView(SlideShowWindow window, int first, int last)
{
    public const int ppSlideShowRunning = 1;
    public const int ppSlideShowBlackScreen = 3;
    public const int ppSlideShowWhiteScreen = 4;

    private int current = first;

    public Slide Slide => window.Presentation.Slides[current];
    public int State { get; set; } = ppSlideShowRunning;

    /// <summary>Past the last slide of the show, the show ends.</summary>
    public void Next()
    {
        // Each call moves one whole slide, while PowerPoint's Next also steps through a slide's
        // animations first.
        if (current < last) current++;
        else Exit();
    }

    public void Previous() => current = Math.Max(current - 1, first);
    public void First() => current = first;
    public void Last() => current = last;
    public void GotoSlide(int index) => current = window.Presentation.Slides[index].SlideIndex;
    public void Exit() => window.Presentation.Application.SlideShowWindows.Remove(window);
}
