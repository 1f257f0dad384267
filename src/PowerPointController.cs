/*
 * Reads the state of a running PowerPoint and drives it through late-bound calls on dynamic
 * objects, attaching afresh for every operation. Each public method queues its work on the one
 * worker. ReadAsync builds a Snapshot. PerformAsync applies a Command against the caller's last
 * Snapshot and then reads again. ExportSlideAsync renders one slide of the presentation named by
 * path to JPEG bytes through a temporary file.
 */
namespace Lornenex;

/// <summary>
/// Liest und steuert das laufende PowerPoint über sein eigenes Objektmodell. Alle Aufrufe
/// laufen nacheinander auf einem STA-Thread; Fehler werden zu einem Stand, der das sagt.
/// </summary>
public sealed class PowerPointController : IDisposable
{
    /// <summary>
    /// Numeric values of PowerPoint's PpSlideShowState, read from and written to
    /// SlideShowView.State; calls go through dynamic, so no interop enumeration is referenced.
    /// </summary>
    private const int ppSlideShowRunning = 1;
    private const int ppSlideShowBlackScreen = 3;
    private const int ppSlideShowWhiteScreen = 4;
    /// <summary>
    /// The PpSlideShowRangeType value that makes SlideShowSettings.Run honour StartingSlide and
    /// EndingSlide.
    /// </summary>
    private const int ppShowSlideRange = 2;

    private readonly StaWorker worker = new StaWorker("PowerPoint");

    /// <summary>
    /// A default Snapshot means no PowerPoint was found, and Running with a null Document means
    /// none could be described. Slide counts from 1.
    /// </summary>
    public sealed record Snapshot
    {
        public bool Running { get; init; }
        public string? Document { get; init; }
        public string? Path { get; init; }
        public bool IsShowing { get; init; }
        public int Slide { get; init; }
        public int Total { get; init; }
        public string Notes { get; init; } = "";
        public ScreenMode Screen { get; init; }
    }

    public Task<Snapshot> ReadAsync() => worker.Run(Read);

    /// <summary>Führt den Befehl aus und gibt den Stand danach zurück.</summary>
    public Task<Snapshot> PerformAsync(Command command, Snapshot current) => worker.Run(() =>
    {
        try
        {
            // The current snapshot supplies the slide to start from and, without a show, the slide
            // and total to move from; it may be stale.
            Perform(command, current);
        }
        catch
        {
            // PowerPoint hat den Befehl abgelehnt: der Stand danach sagt, was ist.
        }
        // The reread runs inside the same queued call, so no other worker call comes between the
        // command and the state returned.
        return Read();
    });

    /// <summary>Eine Folie als JPEG; null ohne PowerPoint, ohne diese Datei oder ohne Export.</summary>
    public Task<byte[]?> ExportSlideAsync(string path, int slide, int width) => worker.Run<byte[]?>(() =>
    {
        try
        {
            dynamic? app = Attach();
            if (app is null) return null;
            // Presentations are indexed from 1 to Count inclusive, and FullName must equal path
            // exactly, case included; no match gives null.
            for (int index = 1; index <= app.Presentations.Count; index++)
            {
                dynamic presentation = app.Presentations[index];
                if ((string)presentation.FullName != path) continue;

                float slideWidth = presentation.PageSetup.SlideWidth;
                float slideHeight = presentation.PageSetup.SlideHeight;
                // Height keeps the slide's aspect ratio: a 960 by 540 slide at width 480 gives 480
                // * 540 / 960 = 270.
                int height = (int)Math.Round(width * slideHeight / slideWidth);
                // A fresh name per call keeps exports apart, and the finally block removes the
                // file whether or not the export succeeded.
                string file = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".jpg");
                try
                {
                    presentation.Slides[slide].Export(file, "JPG", width, height);
                    return File.ReadAllBytes(file);
                }
                finally
                {
                    File.Delete(file);
                }
            }
            return null;
        }
        catch
        {
            return null;
        }
    });

    /// <summary>
    /// Attaching for every call picks up a PowerPoint started or closed since the last one.
    /// </summary>
    private static dynamic? Attach()
    {
        try
        {
            return ActiveObject.Get("PowerPoint.Application");
        }
        catch
        {
            // Kein PowerPoint in der Running Object Table.
            return null;
        }
    }

    private static Snapshot Read()
    {
        dynamic? app = Attach();
        if (app is null) return new Snapshot();
        try
        {
            // A running show takes precedence over the editing window, and only the first show
            // window is read.
            if (app.SlideShowWindows.Count > 0)
            {
                dynamic window = app.SlideShowWindows[1];
                int state = window.View.State;
                ScreenMode screen = state == ppSlideShowBlackScreen ? ScreenMode.Black
                    : state == ppSlideShowWhiteScreen ? ScreenMode.White
                    : ScreenMode.Normal;
                return Describe(window.Presentation, (int)window.View.Slide.SlideIndex, true, screen);
            }

            if (app.Presentations.Count == 0) return new Snapshot { Running = true };
            return Describe(app.ActivePresentation, (int)app.ActiveWindow.View.Slide.SlideIndex, false, ScreenMode.Normal);
        }
        catch
        {
            // PowerPoint läuft, lässt sich aber gerade nicht lesen.
            return new Snapshot { Running = true };
        }
    }

    private static Snapshot Describe(dynamic presentation, int slide, bool showing, ScreenMode screen)
    {
        // Placeholder 2 of a notes page is the notes body; a null Text becomes empty before the
        // cut to Framing.MaxNotes.
        string notes = presentation.Slides[slide].NotesPage.Shapes.Placeholders[2].TextFrame.TextRange.Text ?? "";
        return new Snapshot
        {
            Running = true,
            Document = presentation.Name,
            Path = presentation.FullName,
            IsShowing = showing,
            Slide = slide,
            Total = presentation.Slides.Count,
            Notes = notes.Length > Framing.MaxNotes ? notes[..Framing.MaxNotes] : notes,
            Screen = screen,
        };
    }

    private static void Perform(Command command, Snapshot current)
    {
        dynamic? app = Attach();
        if (app is null) return;

        // Starting always uses the active presentation, not current.Path, and runs through the
        // last slide; Math.Max turns a Slide of 0 into 1.
        if (command.Action is CommandAction.StartFromBeginning or CommandAction.StartFromCurrent)
        {
            dynamic presentation = app.ActivePresentation;
            dynamic settings = presentation.SlideShowSettings;
            settings.RangeType = ppShowSlideRange;
            settings.StartingSlide = command.Action == CommandAction.StartFromBeginning ? 1 : Math.Max(current.Slide, 1);
            settings.EndingSlide = presentation.Slides.Count;
            settings.Run();
            return;
        }

        if (app.SlideShowWindows.Count > 0)
        {
            dynamic view = app.SlideShowWindows[1].View;
            switch (command.Action)
            {
                case CommandAction.Next: view.Next(); break;
                case CommandAction.Previous: view.Previous(); break;
                case CommandAction.First: view.First(); break;
                case CommandAction.Last: view.Last(); break;
                case CommandAction.GoTo when command.Slide is int slide: view.GotoSlide(slide); break;
                case CommandAction.End: view.Exit(); break;
                case CommandAction.BlackScreen: view.State = ppSlideShowBlackScreen; break;
                case CommandAction.WhiteScreen: view.State = ppSlideShowWhiteScreen; break;
                case CommandAction.Resume: view.State = ppSlideShowRunning; break;
            }
            return;
        }

        // Ohne Bildschirmpräsentation bewegen die Befehle die Folie im Bearbeitungsfenster.
        int target = command.Action switch
        {
            CommandAction.Next => current.Slide + 1,
            CommandAction.Previous => current.Slide - 1,
            CommandAction.First => 1,
            CommandAction.Last => current.Total,
            CommandAction.GoTo => command.Slide ?? 0,
            _ => 0,
        };
        // Targets outside 1..Total are dropped: Previous on slide 1 gives 0, Next on the last
        // gives Total + 1, and other actions give 0.
        if (target >= 1 && target <= current.Total)
            app.ActiveWindow.View.GotoSlide(target);
    }

    public void Dispose() => worker.Dispose();
}
