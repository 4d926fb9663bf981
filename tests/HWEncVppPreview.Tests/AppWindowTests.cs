/*
 * Drives the whole app through its real startup on a headless Avalonia platform and checks what a
 * user sees: frames, stepping, compare modes, settings round trips, the filter catalog, form and
 * text editing, completion, nudging, saved filters and the language picker. One UI thread is
 * started for the process, and every test goes through Run, which awaits that thread and then
 * executes the test body on the dispatcher. StartAsync reruns App's initialization against the
 * shared desktop lifetime with HOME at a new folder, so each test gets its own settings. Waits are
 * polled by Until, which pumps dispatcher jobs between checks, and pixel checks read the green
 * byte of BGRA bitmaps.
 */
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using HWEncVppPreview.App.Controls;
using HWEncVppPreview.App.Services;
using HWEncVppPreview.App.ViewModels;
using HWEncVppPreview.App.Views;
using Xunit;
using AvaloniaApp = HWEncVppPreview.App.App;

namespace HWEncVppPreview.Tests;

/// <summary>
/// The app started as the program starts it (App's desktop wiring, settings under HOME, the encoder
/// found on PATH by the app's discovery), headless, with the encoder stand-in and a small .y4m.
/// </summary>
public sealed class AppWindowTests
{
    /// <summary>
    /// Filter line for the tests that need a visible change; its positive brightness is what makes
    /// the after image lighter than the before image in the compare checks.
    /// </summary>
    private const string Tweak = "--vpp-tweak brightness=0.3";
    /// <summary>
    /// One lifetime for the process: it is handed to the app once in StartUiThread, and StartAsync
    /// reads its MainWindow back; OnExplicitShutdown keeps the app running when a test closes its
    /// window, so the next test can open another.
    /// </summary>
    private static readonly ClassicDesktopStyleApplicationLifetime Lifetime =
        new() { ShutdownMode = ShutdownMode.OnExplicitShutdown };
    /// <summary>
    /// A static initializer, so the UI thread starts once on first use of the class, and every Run
    /// awaits this same task.
    /// </summary>
    private static readonly Task Started = StartUiThread();

    /// <summary>
    /// Sets the headless app up with a desktop lifetime, so App wires its window as the program
    /// does, and runs its dispatcher on a thread of its own.
    /// </summary>
    private static Task StartUiThread()
    {
        // Puts the directory of StandIn.Executable ahead of the existing PATH before the app
        // starts, so the app's own encoder discovery finds that executable first.
        Environment.SetEnvironmentVariable("PATH",
            Path.GetDirectoryName(StandIn.Executable) + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        // Completed on the UI thread once setup is done, so no test posts to the dispatcher before
        // the app exists.
        var started = new TaskCompletionSource();
        new Thread(() =>
        {
            // Real Skia rendering (UseHeadlessDrawing false) is what lets CaptureRenderedFrame
            // return readable pixels, and Inter is made the default family so text layout does not
            // hang on installed fonts.
            AppBuilder.Configure<AvaloniaApp>()
                .UseSkia().UseHarfBuzz().WithInterFont()
                .With(new FontManagerOptions { DefaultFamilyName = "fonts:Inter#Inter" })
                .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
                .SetupWithLifetime(Lifetime);
            // Signalled before MainLoop, which blocks this thread from then on; the thread is a
            // background thread, so it does not keep the test host alive.
            started.SetResult();
            Dispatcher.UIThread.MainLoop(CancellationToken.None);
        }) { IsBackground = true }.Start();
        return started.Task;
    }

    [Fact]
    public Task Opened_input_shows_its_frame_at_its_size() => Run(async () =>
    {
        var (window, model) = await StartAsync(TestMedia.NewDirectory());
        Assert.Equal(StandIn.Executable, model.EncoderPath);
        // Writes a 30-frame 64x48 .y4m into its own folder and opens it by typing its path.
        await OpenAsync(window, model, TestMedia.WriteY4m(TestMedia.NewDirectory(), 30, 64, 48));

        // The preview bitmap keeps the input's pixel size, and the main viewer shows that very
        // object.
        Assert.Equal(new PixelSize(64, 48), model.PreviewImage!.PixelSize);
        Assert.Same(model.PreviewImage, Viewer(window, "MainViewer").Source);
        Assert.StartsWith("64x48", model.InputInfoText);
        Assert.NotEqual("", model.EncoderDescription);
        await CloseAsync(window);
    });

    [Fact]
    public Task Frame_step_and_time_box_change_time_and_frame() => Run(async () =>
    {
        var (window, model) = await StartAsync(TestMedia.NewDirectory());
        await OpenAsync(window, model, TestMedia.WriteY4m(TestMedia.NewDirectory(), 30, 64, 48));
        // Kept so a new frame can be detected by reference.
        var first = model.PreviewImage!;
        var gray0 = Gray(first);

        // A click on the picture, then → as a user steps.
        var main = Viewer(window, "MainViewer");
        // Headless mouse input is given in window coordinates, so the viewer's centre is
        // translated into the window first.
        var center = main.TranslatePoint(Middle(main), window)!.Value;
        window.MouseDown(center, MouseButton.Left);
        window.MouseUp(center, MouseButton.Left);
        window.KeyPress(Key.Right, RawInputModifiers.None, PhysicalKey.ArrowRight, null);
        // The time text going from zero to 0:00:00.033 shows a single frame step; the wait also
        // needs a new bitmap and an idle model, so the gray read below is of the finished frame.
        await Until(() => model.CurrentTimeText == "0:00:00.033" && model.PreviewImage != first && !model.IsBusy, "one frame on");
        var second = model.PreviewImage!;
        // Brightness gained per frame, measured rather than assumed, so the check at 0.2 s scales
        // from it.
        var step = Gray(second) - gray0;
        Assert.True(step > 0);

        var timeBox = window.FindControl<TextBox>("TimeBox")!;
        // Focus makes the Enter press below land on the time box.
        timeBox.Focus();
        timeBox.Text = "0:00:00.200";
        window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        await Until(() => model.PreviewImage != second && !model.IsBusy, "the frame at 0.2 s");
        Assert.Equal("0:00:00.200", model.CurrentTimeText);
        // Frame 6 is 6 steps of 8 luma above frame 0.
        Assert.InRange(Gray(model.PreviewImage!), gray0 + 6 * step - 3, gray0 + 6 * step + 3);
        await CloseAsync(window);
    });

    [Fact]
    public Task Compare_modes_draw_the_before_image() => Run(async () =>
    {
        var (window, model) = await StartAsync(TestMedia.NewDirectory());
        await OpenAsync(window, model, TestMedia.WriteY4m(TestMedia.NewDirectory(), 30, 64, 48));
        var unfiltered = model.PreviewImage;
        // Adding a line to FilterLines is enough to start a new render; the wait is for a new
        // image object.
        model.FilterLines.Add(new FilterLineViewModel { Text = Tweak });
        await Until(() => model.PreviewImage != unfiltered && !model.IsBusy, "the filtered frame");

        // Single: the after image, brightened by the filter.
        var main = Viewer(window, "MainViewer");
        // Two sample points at 30% and 70% of the viewer's width on its middle row, so they fall
        // on either side of the split divider.
        var left = new Point(main.Bounds.Width * 0.3, main.Bounds.Height / 2);
        var right = new Point(main.Bounds.Width * 0.7, main.Bounds.Height / 2);
        var frame = Capture(window);
        // Baseline readings in Single mode, where both points show the filtered image.
        var (afterLeft, afterRight) = (Gray(frame, main, left), Gray(frame, main, right));

        // Split: before left of the divider, after right of it.
        model.SetCompareModeCommand.Execute(PreviewCompareMode.Split);
        // A compare mode makes the model produce BeforeImage, the unfiltered frame, apart from the
        // preview; IsBeforeBusy clears when it is ready.
        await Until(() => model.BeforeImage is not null && !model.IsBeforeBusy, "the before image");
        frame = Capture(window);
        // The left point must be clearly darker, by more than 40 levels, than its filtered
        // reading, while the right point stays within 2 of its own.
        Assert.True(Gray(frame, main, left) < afterLeft - 40);
        Assert.InRange(Gray(frame, main, right), afterRight - 2, afterRight + 2);

        // Side by side: before in the left pane, after in the right, same point of the picture.
        model.SetCompareModeCommand.Execute(PreviewCompareMode.SideBySide);
        await Until(() => model.BeforeImage is not null && !model.IsBeforeBusy, "the before image");
        frame = Capture(window);
        var before = Viewer(window, "BeforeViewer");
        var after = Viewer(window, "AfterViewer");
        // Side by side hides the main viewer and shows two other viewers, so each reading uses its
        // own pane's centre.
        Assert.False(main.IsEffectivelyVisible);
        Assert.True(Gray(frame, before, Middle(before)) < Gray(frame, after, Middle(after)) - 40);

        // Fit, by its button or by the 0 key, fits the shown after pane after Ctrl+0's 1:1.
        window.KeyPress(Key.D0, RawInputModifiers.Control, PhysicalKey.Digit0, null);
        Assert.False(after.Zoom.IsFit);
        // The click is raised as a routed Click event directly, not through pointer input.
        window.FindControl<Button>("ZoomFitButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.True(after.Zoom.IsFit);
        // Back to 1:1, then the plain 0 key must restore fit just as the button did.
        window.KeyPress(Key.D0, RawInputModifiers.Control, PhysicalKey.Digit0, null);
        window.KeyPress(Key.D0, RawInputModifiers.None, PhysicalKey.Digit0, null);
        Assert.True(after.Zoom.IsFit);

        // Single while Space is held: the before image in place of the after.
        model.SetCompareModeCommand.Execute(PreviewCompareMode.Single);
        // Space stays held until the KeyRelease after the capture, and the before image has to be
        // ready before the read.
        window.KeyPress(Key.Space, RawInputModifiers.None, PhysicalKey.Space, null);
        await Until(() => model.BeforeImage is not null && !model.IsBeforeBusy, "the before image");
        frame = Capture(window);
        // The right point, which showed the filtered image in Single mode, now reads clearly
        // darker.
        Assert.True(Gray(frame, main, right) < afterRight - 40);
        window.KeyRelease(Key.Space, RawInputModifiers.None, PhysicalKey.Space, null);
        await CloseAsync(window);
    });

    [Fact]
    public Task Settings_saved_on_close_are_restored_on_the_next_start() => Run(async () =>
    {
        // One HOME for both starts, so the second start reads what the first one saved.
        var home = TestMedia.NewDirectory();
        var input = TestMedia.WriteY4m(TestMedia.NewDirectory(), 30, 64, 48);
        var (window, model) = await StartAsync(home);
        await OpenAsync(window, model, input);
        model.FilterLines.Add(new FilterLineViewModel { Text = Tweak });
        model.IsTextListMode = true;
        var shown = model.PreviewImage;
        // Sets the time text and passes the same string to the commit command in one expression.
        model.CommitTimeTextCommand.Execute(model.CurrentTimeText = "0:00:00.200");
        await Until(() => model.PreviewImage != shown && !model.IsBusy, "the frame at 0.2 s");
        var gray = Gray(model.PreviewImage!);
        await CloseAsync(window);
        // The settings file is expected under HOME's .config folder once the window has closed.
        Assert.True(File.Exists(Path.Combine(home, ".config", "HWEncVppPreview", "settings.json")));

        (window, model) = await StartAsync(home);
        await Until(() => model.PreviewImage is not null && !model.IsBusy, "the restored frame");
        Assert.Equal(input, model.InputPath);
        Assert.Equal(Tweak, Assert.Single(model.FilterLines).Text);
        Assert.True(model.IsTextListMode);
        Assert.Equal("0:00:00.200", model.CurrentTimeText);
        // The restored frame must match the one seen before closing, by the middle pixel's green
        // value.
        Assert.Equal(gray, Gray(model.PreviewImage!));
        await CloseAsync(window);
    });

    [Fact]
    public Task Catalog_adds_the_chosen_filter_as_a_line() => Run(async () =>
    {
        var (window, model) = await StartAsync(TestMedia.NewDirectory());
        // The search box is the TextBox inside the FilterCatalogView named InlineCatalog, which is
        // shown on a start with no filter lines.
        var search = await ShownAsync<TextBox>(window, box => box.FindAncestorOfType<FilterCatalogView>() is { Name: "InlineCatalog" });
        search.Focus();
        search.Text = "twe";
        // Enter adds the matching option as a line holding only the option name.
        window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        Assert.Equal("--vpp-tweak", Assert.Single(model.FilterLines).Text);
        Assert.True(model.FilterCatalog.Single(item => item.OptionName == "--vpp-tweak").IsInUse);
        await CloseAsync(window);
    });

    [Fact]
    public Task Form_edit_rewrites_the_filter_line() => Run(async () =>
    {
        var (window, model) = await StartAsync(TestMedia.NewDirectory());
        model.AddFilterCommand.Execute("--vpp-tweak");
        // The brightness box is found by its data context; setting its Text rewrites the line at
        // once, with no wait.
        var box = await ShownAsync<TextBox>(window, box => box.DataContext is FilterParameterViewModel { Name: "brightness" });
        box.Text = "0.5";
        Assert.Equal("--vpp-tweak brightness=0.5", model.FilterLines[0].Text);

        // A word-only parameter is picked from a list of its words.
        model.AddFilterCommand.Execute("--vpp-smooth");
        // A word-only parameter gets a ComboBox, and the second line takes the chosen word.
        var quality = await ShownAsync<ComboBox>(window, combo => combo.DataContext is FilterParameterViewModel { Name: "quality" });
        quality.SelectedItem = "high";
        Assert.Equal("--vpp-smooth quality=high", model.FilterLines[1].Text);
        await CloseAsync(window);
    });

    [Fact]
    public Task Completion_offers_the_help_options_and_applies_one() => Run(async () =>
    {
        var (window, model) = await StartAsync(TestMedia.NewDirectory());
        // A filter's page, left built when the text mode hides it, holds a box for the selected line too.
        model.AddFilterCommand.Execute("--vpp-smooth");
        // Waits for the form mode's line box before switching to text mode.
        await ShownAsync<TextBox>(window, box => box.Classes.Contains("filterLine"));
        model.IsTextListMode = true;
        // The add-line button is found by its command and clicked with pointer events, which opens
        // completion on the new empty line.
        var addLine = await ShownAsync<Button>(window, button => button.Command == model.AddFilterLineCommand);
        var at = addLine.TranslatePoint(Middle(addLine), window)!.Value;
        window.MouseDown(at, MouseButton.Left);
        window.MouseUp(at, MouseButton.Left);
        await Until(() => window.FindControl<Popup>("CompletionPopup")!.IsOpen, "completion on the new line");
        var list = window.FindControl<ListBox>("CompletionList")!;
        // On an empty line the entries are the option names from the encoder's help.
        Assert.Equal(["--vpp-smooth", "--vpp-tweak"], ((List<CompletionEntry>)list.ItemsSource!).Select(entry => entry.Text));

        // Down then Tab applies the second entry: the line gets the option and a space, and the
        // list refills with that option's parameter names.
        window.KeyPress(Key.Down, RawInputModifiers.None, PhysicalKey.ArrowDown, null);
        window.KeyPress(Key.Tab, RawInputModifiers.None, PhysicalKey.Tab, null);
        Assert.Equal("--vpp-tweak ", model.FilterLines[1].Text);
        Assert.Equal(["brightness", "contrast"], ((List<CompletionEntry>)list.ItemsSource!).Select(entry => entry.Text));
        await CloseAsync(window);
    });

    [Fact]
    public Task Nudge_steps_the_number_at_the_caret_within_its_range() => Run(async () =>
    {
        var (window, model) = await StartAsync(TestMedia.NewDirectory());
        model.IsTextListMode = true;
        model.FilterLines.Add(new FilterLineViewModel { Text = "--vpp-tweak brightness=0.9" });
        var box = await ShownAsync<TextBox>(window, box => box.Classes.Contains("filterLine"));
        box.Focus();
        // With the caret at the end of the line, it sits in the number 0.9.
        box.CaretIndex = box.Text!.Length;
        // Two Ctrl+Up presses from 0.9 must not go past 1.0, the top the test expects for
        // brightness.
        for (var i = 0; i < 2; i++)
            window.KeyPress(Key.Up, RawInputModifiers.Control, PhysicalKey.ArrowUp, null);
        Assert.Equal("--vpp-tweak brightness=1.0", model.FilterLines[0].Text);
        await CloseAsync(window);
    });

    [Fact]
    public Task Saved_filters_load_back_as_the_same_lines() => Run(async () =>
    {
        var file = Path.Combine(TestMedia.NewDirectory(), "filters.txt");
        // The view model runs without a window, with services whose save and load pickers answer
        // with the same file.
        await using var model = new MainWindowViewModel(new FileServices(file));
        model.FilterLines.Add(new FilterLineViewModel { Text = Tweak });
        // A disabled line makes the round trip keep IsEnabled as well as the text.
        model.FilterLines.Add(new FilterLineViewModel { Text = "--vpp-smooth strength=5", IsEnabled = false });
        model.SaveFiltersCommand.Execute(null);
        // Save and load run asynchronously, so each is awaited through WaitForIdleAsync before the
        // next step.
        await model.WaitForIdleAsync();
        model.FilterLines.Clear();
        model.LoadFiltersCommand.Execute(null);
        await model.WaitForIdleAsync();
        Assert.Equal([(Tweak, true), ("--vpp-smooth strength=5", false)], model.FilterLines.Select(line => (line.Text, line.IsEnabled)));
    });

    [Fact]
    public Task Language_picker_changes_the_shown_text_at_once() => Run(async () =>
    {
        var (window, model) = await StartAsync(TestMedia.NewDirectory());
        // The first visible ComboBox in the visual tree is taken as the language picker.
        var picker = await ShownAsync<ComboBox>(window, _ => true);
        var addFilter = window.FindControl<Button>("AddFilterButton")!;
        // Index 2 shows English text and index 1 sets the language to ja; the button's content
        // changes with no restart.
        picker.SelectedIndex = 2;
        Assert.Equal("+ Add filter", addFilter.Content);
        picker.SelectedIndex = 1;
        Assert.Equal("ja", model.Language);
        Assert.Equal("＋ フィルタを追加", addFilter.Content);
        picker.SelectedIndex = 0;
        await CloseAsync(window);
    });

    /// <summary>
    /// Runs the test on the UI thread and waits for all of it.
    /// </summary>
    private static async Task Run(Func<Task> test)
    {
        // Waits for the UI thread to exist, then runs the whole async body on the dispatcher, so
        // control access and every await inside it stay on that thread.
        await Started;
        await Dispatcher.UIThread.InvokeAsync(test);
    }

    /// <summary>
    /// Runs App's own start with HOME at the given folder, and waits for the encoder's help.
    /// </summary>
    private static async Task<(MainWindow, MainWindowViewModel)> StartAsync(string home)
    {
        // HOME is set before initialization, so the settings location is taken from this folder.
        Environment.SetEnvironmentVariable("HOME", home);
        // Called directly to rerun App's startup wiring, which gives Lifetime.MainWindow a new
        // MainWindow each time.
        Application.Current!.OnFrameworkInitializationCompleted();
        var window = (MainWindow)Lifetime.MainWindow!;
        window.Show();
        var model = Assert.IsType<MainWindowViewModel>(window.DataContext);
        // The model is ready once HelpSchema, read from the encoder's help, is set; catalog, form
        // and completion tests depend on it.
        await Until(() => model.HelpSchema is not null, "the encoder's help");
        return (window, model);
    }

    private static async Task OpenAsync(MainWindow window, MainWindowViewModel model, string input)
    {
        // Typing a path into InputBox is enough to start loading; no button is pressed.
        window.FindControl<TextBox>("InputBox")!.Text = input;
        await Until(() => model.PreviewImage is not null && !model.IsBusy, "the first frame");
    }

    private static async Task CloseAsync(Window window)
    {
        var closed = new TaskCompletionSource();
        // Subscribed before Close so the event cannot be missed; TrySetResult tolerates a second
        // Closed.
        window.Closed += (_, _) => closed.TrySetResult();
        window.Close();
        // Polled through Until rather than awaited, so dispatcher jobs keep running while the
        // close completes.
        await Until(() => closed.Task.IsCompleted, "the window to close");
    }

    private static async Task Until(Func<bool> condition, string what)
    {
        // Each wait gets up to 60 s, and the timeout message names what was awaited.
        var deadline = DateTime.UtcNow.AddSeconds(60);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline)
                throw new TimeoutException("Waiting for " + what);
            // The test body itself runs on the UI thread, so pending jobs are run here between
            // checks, then a 20 ms delay yields.
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
    }

    /// <summary>
    /// Waits for a shown control of the type that matches, laid out in the window.
    /// </summary>
    private static async Task<T> ShownAsync<T>(Window window, Func<T, bool> match) where T : Control
    {
        T? found = null;
        // Searches the visual tree on each poll and keeps the first effectively visible control
        // that matches; the assignment inside the lambda carries it out.
        await Until(() => (found = window.GetVisualDescendants().OfType<T>()
            .FirstOrDefault(control => control.IsEffectivelyVisible && match(control))) is not null, "a " + typeof(T).Name);
        // A layout pass makes Bounds and positions current before callers translate points or
        // click.
        window.UpdateLayout();
        return found!;
    }

    /// <summary>
    /// The file pickers answer with one file.
    /// </summary>
    private sealed class FileServices(string file) : IViewModelServices
    {
        /// <summary>
        /// Settings sit next to the filters file with .json appended, so nothing is written outside
        /// the test's folder.
        /// </summary>
        public string SettingsPath => file + ".json";
        public Task<string?> BrowseEncoderAsync() => Task.FromResult<string?>(null);
        public Task<string?> BrowseInputAsync() => Task.FromResult<string?>(null);
        public Task<string?> ChooseSaveFiltersAsync() => Task.FromResult<string?>(file);
        public Task<string?> ChooseLoadFiltersAsync() => Task.FromResult<string?>(file);
        public Task CopyTextAsync(string text) => Task.CompletedTask;
    }

    private static ZoomPanViewer Viewer(Window window, string name) => window.FindControl<ZoomPanViewer>(name)!;

    private static Point Middle(Visual control) => new(control.Bounds.Width / 2, control.Bounds.Height / 2);

    private static WriteableBitmap Capture(Window window)
    {
        // Runs pending jobs so the capture includes the latest changes, then renders the window to
        // a bitmap.
        Dispatcher.UIThread.RunJobs();
        return (WriteableBitmap)window.CaptureRenderedFrame()!;
    }

    /// <summary>
    /// Green channel of a BGRA pixel: of the preview image's middle, or of a window capture at a
    /// point of a control.
    /// </summary>
    private static int Gray(Bitmap image) => Gray((WriteableBitmap)image, image.PixelSize.Width / 2, image.PixelSize.Height / 2);

    /// <summary>
    /// Maps a control's point into its top-level window, the space of a window capture; a null
    /// result means the control is not in that window.
    /// </summary>
    private static int Gray(WriteableBitmap frame, Visual control, Point point) =>
        control.TranslatePoint(point, (Visual)TopLevel.GetTopLevel(control)!) is { } at
            ? Gray(frame, (int)at.X, (int)at.Y)
            : throw new InvalidOperationException("The control is not in the window.");

    private static int Gray(WriteableBitmap bitmap, int x, int y)
    {
        using var locked = bitmap.Lock();
        // Offset of pixel (x, y) in 4-byte BGRA rows, plus 1 for green: at (32, 24) with 256-byte
        // rows it is 24·256 + 32·4 + 1 = 6273.
        return Marshal.ReadByte(locked.Address, y * locked.RowBytes + x * 4 + 1);
    }
}
