/*
 * Binds the main preview window. It holds the encoder path, input path, input options and filter
 * lines, and passes edits, navigation and commands to an EncoderPreviewSession. The session calls
 * back through the IEncoderPreviewHost members to report progress, metadata, times, errors and
 * frames to show. Each frame is converted to BGRA off the UI thread, using a pooled buffer or an
 * injected converter, and then posted to the UI, where a WriteableBitmap is built and assigned to
 * PreviewImage or BeforeImage. HDR display settings and their revision counter share the session's
 * TaskSync lock, so a frame converted under stale settings is requeued instead of shown. Input
 * edits are debounced through a cancellable delayed task, and IsSuspended stops each setter from
 * queuing its own preview during bulk changes.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Input;
using Avalonia.Media.Imaging;
using HWEncVppPreview.App.Services;
using HWEncVppPreview.Core;

namespace HWEncVppPreview.App.ViewModels;

public sealed class MainWindowViewModel : ViewModelBase, IAsyncDisposable, IEncoderPreviewHost
{
    /// <summary>
    /// Produces BGRA bytes for a frame and hands them to copyToUi. An injected converter, when
    /// present, produces the bytes directly, and the HDR settings are not passed to it. Otherwise
    /// the frame is converted on the thread pool into a buffer rented from _bgraPool. copyToUi
    /// receives that buffer while the lease is still held, and the lease is disposed as soon as the
    /// awaited callback finishes. copyToUi must therefore be done with the array before its task
    /// completes.
    /// </summary>
    internal async Task WithConvertedBgraAsync(Y4mFrame frame, HdrDisplaySettings settings, CancellationToken token, Func<byte[], Task> copyToUi)
    {
        if (_imageConverter is not null)
        {
            byte[] data = await _imageConverter(frame, settings, token).ConfigureAwait(false);
            await copyToUi(data).ConfigureAwait(false);
            return;
        }
        // The raw lease is taken before the cancellation check and stays alive until the method
        // returns. It is null when the frame has no RawOwner, and then the conversion reads the
        // frame directly.
        using var rawLease = frame.RawOwner is null ? null : RawFrameLease.Capture(frame, "VmConversion");
        token.ThrowIfCancellationRequested();
        // The epoch is read here on the calling thread, before the worker is queued. A Retire call
        // from InputChanged that happens while the work waits to start is therefore not treated as
        // the epoch for this rent.
        long epoch = _bgraPool.RetirementEpoch;
        using var lease = await Task.Run(() =>
        {
            // If the conversion throws, the rented buffer is disposed in the catch, because the
            // using below never receives it. On success, ownership passes to the outer lease.
            var rented = _bgraPool.Rent(frame.Header, epoch);
            try
            {
                if (PerfTrace.Enabled)
                    PerfTrace.Write("vm.convert.worker.start", new { xts = frame.Xts });
                try
                {
                    if (rawLease is not null) YuvToBgra.ConvertInto(rawLease, rented.Buffer, settings);
                    else YuvToBgra.ConvertInto(frame, rented.Buffer, settings);
                }
                finally
                {
                    if (PerfTrace.Enabled)
                        PerfTrace.Write("vm.convert.worker.end", new { xts = frame.Xts });
                }
                return rented;
            }
            catch
            {
                rented.Dispose();
                throw;
            }
        }, token).ConfigureAwait(false);
        // The lease is disposed only after this await returns, so the pooled array stays valid for
        // the whole callback.
        await copyToUi(lease.Buffer).ConfigureAwait(false);
    }
    /// <summary>
    /// HDR-to-SDR reference white in nits, stored in the shared display settings used for every HDR
    /// conversion.
    /// </summary>
    public double HdrReferenceWhiteNits
    {
        get => _hdrDisplaySettings.ReferenceWhiteNits;
        set
        {
            // Out-of-range values are coerced before comparison. For example, 20 becomes 50, 1500
            // becomes 1000, and NaN or infinity becomes 203. Re-setting the current value then
            // changes nothing and does not bump the revision.
            value = double.IsFinite(value) ? Math.Clamp(value, 50, 1000) : 203;
            if (value == _hdrDisplaySettings.ReferenceWhiteNits) return;
            // The settings record and its revision are updated together under TaskSync, so
            // ConvertAndPresentAsync always snapshots a matching pair.
            lock (_session.TaskSync)
            {
                _hdrDisplaySettings = _hdrDisplaySettings with { ReferenceWhiteNits = value };
                _hdrDisplaySettingsRevision++;
            }
            OnPropertyChanged();
            RefreshColorInfo();
            // Only HDR frames that already have a bitmap are re-rendered. The reference white is
            // the only thing that changed, and only HDR conversions use it.
            if (_session.DisplayedAfter is { } after && PreviewImage is not null && YuvToBgra.GetColorInfo(after.Header).IsHdr) _session.RequestDisplayRefresh(after);
            if (_session.DisplayedBefore is { } before && BeforeImage is not null && YuvToBgra.GetColorInfo(before.Header).IsHdr) _session.RequestDisplayRefresh(before, before: true);
        }
    }
    public string ColorInfoText
    {
        get
        {
            // The before frame is described only when it is selected and actually has an image;
            // otherwise the after frame is used.
            var frame = IsShowingBefore && BeforeImage is not null ? _session.DisplayedBefore : _session.DisplayedAfter;
            if (frame is null) return "";
            var color = YuvToBgra.GetColorInfo(frame.Header);
            // A transfer of "smpte2084" or "pq", compared after trimming and lowercasing, is
            // labelled PQ. Any other value, including null, is labelled HLG. The label is only
            // used when the frame is HDR. With 203.456 nits, the suffix reads " · PQ→SDR
            // 203.46nit".
            string hdrInput = frame.Header.Transfer?.Trim().ToLowerInvariant() is "smpte2084" or "pq" ? "PQ" : "HLG";
            return color.Matrix + " " + color.Range + (color.IsHdr ? " · " + hdrInput + "→SDR " + HdrReferenceWhiteNits.ToString("0.##", CultureInfo.InvariantCulture) + "nit" : "");
        }
    }
    public bool IsHdrReferenceWhiteVisible => IsHdrFrame(_session.DisplayedAfter) || IsHdrFrame(_session.DisplayedBefore);
    static bool IsHdrFrame(Y4mFrame? frame) => frame is not null && YuvToBgra.GetColorInfo(frame.Header).IsHdr;
    void RefreshColorInfo()
    {
        OnPropertyChanged(nameof(ColorInfoText));
        OnPropertyChanged(nameof(IsHdrReferenceWhiteVisible));
    }
    private HdrDisplaySettings _hdrDisplaySettings = new();
    /// <summary>
    /// Decides whether before and after frames are shown together, and tells the session whether
    /// the before image must be kept.
    /// </summary>
    public PreviewCompareMode CompareMode
    {
        get => _compareMode;
        set
        {
            // Any value other than Split or SideBySide is coerced to Single.
            PreviewCompareMode next = value is PreviewCompareMode.Split or PreviewCompareMode.SideBySide ? value : PreviewCompareMode.Single;
            if (_compareMode == next) return;
            _compareMode = next;
            // The first argument asks the session to keep the before image whenever a two-image
            // mode is active or the single-mode toggle shows it.
            _session.SetBeforeVisibility(_compareMode != PreviewCompareMode.Single || _isShowingBefore, _isShowingBefore);
            OnPropertyChanged();
            // Entering a two-image mode clears the single-mode toggle. That setter then calls
            // SetBeforeVisibility again with the cleared flag.
            if (next != PreviewCompareMode.Single) IsShowingBefore = false;
            _session.RefreshBeforeSegmentProtection();
        }
    }
    public bool IsShowingBefore
    {
        get => _isShowingBefore;
        set
        {
            // The toggle only holds in Single mode, so a true requested in Split or SideBySide is
            // stored as false.
            bool next = value && CompareMode == PreviewCompareMode.Single;
            if (_isShowingBefore == next) return;
            _isShowingBefore = next;
            _session.SetBeforeVisibility(_compareMode != PreviewCompareMode.Single || _isShowingBefore, _isShowingBefore);
            OnPropertyChanged();
            RefreshColorInfo();
            _session.RefreshBeforeSegmentProtection();
            // When switching to the before view with no bitmap yet, the session is asked to move
            // the before frame ahead of other work.
            if (_isShowingBefore && BeforeImage is null) _session.PrioritizeBefore();
        }
    }
    public Bitmap? BeforeImage
    {
        get => _beforeImage;
        set
        {
            // Invalidation runs before the equality check, so assigning null always invalidates,
            // even when the image is already null.
            if (value is null) _session.InvalidateBeforePresentation();
            var previous = _beforeImage;
            if (!SetProperty(ref _beforeImage, value))
                return;
            // The replaced bitmap is disposed only after the new value is stored. Any view still
            // holding it must drop it when notified.
            previous?.Dispose();
            if (value is null) _session.ReleaseBeforePresentationPixels();
            RefreshColorInfo();
        }
    }
    public bool IsBeforeBusy { get => _isBeforeBusy; set => SetProperty(ref _isBeforeBusy, value); }
    public double BeforeDisplayWidth
    {
        get => _beforeDisplayWidth;
        set => SetProperty(ref _beforeDisplayWidth, value);
    }
    public double BeforeDisplayHeight
    {
        get => _beforeDisplayHeight;
        set => SetProperty(ref _beforeDisplayHeight, value);
    }
    public double SplitPosition
    {
        get => _splitPosition;
        // The value is a fraction of the width, kept in 0 to 1. For example, 1.4 becomes 1, and
        // NaN becomes 0.5.
        set => SetProperty(ref _splitPosition, double.IsFinite(value) ? Math.Clamp(value, 0, 1) : 0.5);
    }
    public bool UseSar
    {
        get => _useSar;
        // Display sizes depend on SAR, so toggling it recomputes both widths.
        set { if (SetProperty(ref _useSar, value)) RecalculateDisplaySizes(); }
    }
    public ICommand SetCompareModeCommand { get; }
    /// <summary>
    /// Recomputes the after and before display sizes from the frames currently shown, if any. Only
    /// the width is SAR-scaled; the height is always the frame height.
    /// </summary>
    void RecalculateDisplaySizes()
    {
        RefreshColorInfo();
        if (_session.DisplayedAfter is { } after)
        {
            DisplayWidth = DisplayWidthFor(after.Header);
            DisplayHeight = after.Header.Height;
        }
        if (_session.DisplayedBefore is { } before)
        {
            BeforeDisplayWidth = DisplayWidthFor(before.Header);
            BeforeDisplayHeight = before.Header.Height;
        }
    }
    /// <summary>
    /// For example, 720 wide with SAR 32:27 gives 720*32/27 ≈ 853.33 when UseSar is on. A zero or
    /// negative SAR term, or UseSar off, leaves 720.
    /// </summary>
    double DisplayWidthFor(Y4mHeader header) => header.Width * (UseSar && header.SarNum > 0 && header.SarDen > 0 ? (double)header.SarNum / header.SarDen : 1);
    /// <summary>
    /// Copies packed BGRA bytes, width*4 per row, into a new opaque bitmap. Rows are copied one at
    /// a time because the locked surface's RowBytes stride may exceed width*4. At width 1920, row y
    /// is read from offset y*7680. The bitmap is disposed if any copy throws.
    /// </summary>
    static WriteableBitmap CreateBitmap(Y4mFrame frame, byte[] data, long traceId = 0)
    {
        if (PerfTrace.Enabled) PerfTrace.Write("vm.bitmap.start", new { traceId, xts = frame.Xts });
        var header = frame.Header;
        var bitmap = new WriteableBitmap(new(header.Width, header.Height), new(96, 96), Avalonia.Platform.PixelFormat.Bgra8888, Avalonia.Platform.AlphaFormat.Opaque);
        try
        {
            using var locked = bitmap.Lock();
            for (int y = 0; y < header.Height; y++) Marshal.Copy(data, y * header.Width * 4, locked.Address + y * locked.RowBytes, header.Width * 4);
            if (PerfTrace.Enabled) PerfTrace.Write("vm.bitmap.end", new { traceId, xts = frame.Xts });
            return bitmap;
        }
        catch { bitmap.Dispose(); throw; }
    }
    /// <summary>
    /// Public entry point; it delegates with no injected converter.
    /// </summary>
    public MainWindowViewModel(IViewModelServices? services = null, TimeProvider? timeProvider = null, IPreviewBackend? backend = null, InputProbe? probe = null, FrameCache? cache = null)
        : this(services, timeProvider, backend, probe, cache, converter: null) { }
    /// <summary>
    /// Before-view size used until a before frame is shown.
    /// </summary>
    private double _beforeDisplayWidth = 1920;
    private double _beforeDisplayHeight = 1080;
    private double _splitPosition = 0.5;
    private bool _useSar = true;
    private string _encoderPath = "";
    private string _inputPath = "";
    private string _encoderDescription = "";
    private string _inputArgsText = "";
    private string _helpText = "";
    private double _displayWidth = 1920;
    private double _displayHeight = 1080;
    /// <summary>
    /// Matches FormatTime(0) with milliseconds.
    /// </summary>
    private string _currentTimeText = "0:00:00.000";
    private string _durationText = "";
    private string _statusText = "";
    private string _logText = "";
    private string _elapsedText = "";
    private string _inputInfoText = "";
    private HelpIndex _helpIndex = new("");
    /// <summary>
    /// Lines whose PropertyChanged is subscribed. LinesChanged diffs against this set instead of
    /// reading the event args, so a Clear (Reset) still unsubscribes every removed line.
    /// </summary>
    private readonly HashSet<FilterLineViewModel> _observedLines = new();
    public double WindowWidth { get; set; } = 1440;
    public double WindowHeight { get; set; } = 900;
    public ObservableCollection<FilterLineViewModel> FilterLines { get; } = new();
    public ObservableCollection<FilterCatalogItem> FilterCatalog { get; } = new();
    /// <summary>
    /// BGRA conversion buffers. InputChanged retires it and BeginShutdown disposes it.
    /// </summary>
    private readonly BgraBufferPool _bgraPool;
    /// <summary>
    /// When supplied, it requires raw-owned backends and a cache in the same ownership scope, and
    /// it provides the UI posting delegate and optionally the buffer pool.
    /// </summary>
    internal sealed record OwnedPreviewDependencies(
        RawOwnershipScope Scope,
        Action<Action> PostToUi,
        BgraBufferPool? BgraPool = null);
    private readonly Action<Action> _postToUi;
    private readonly IViewModelServices _services;
    private readonly TimeProvider _clock;
    private readonly PreviewTimeouts _timeouts;
    private readonly EncoderPreviewSession _session;
    private readonly TimeSpan _inputEditDelay;
    /// <summary>
    /// An injected converter adapted to ignore HDR settings. When set, it replaces the pooled
    /// conversion path entirely.
    /// </summary>
    private readonly Func<Y4mFrame, HdrDisplaySettings, CancellationToken, Task<byte[]>>? _imageConverter;
    /// <summary>
    /// Incremented under TaskSync by the reference-white setter. It is compared with Volatile.Read
    /// on the UI to detect conversions made under older settings.
    /// </summary>
    private long _hdrDisplaySettingsRevision;
    private PreviewCompareMode _compareMode;
    private bool _isShowingBefore;
    private Bitmap? _beforeImage;
    private bool _isBeforeBusy;
    private bool _isEncoderPathAutomatic;
    private FilterLineViewModel? _selectedFilterLine;
    private Bitmap? _previewImage;
    private bool _isBusy;
    private bool _isLogOpen;
    private string _errorText = null!;
    private HelpSchema? _helpSchema;
    private bool _isTextListMode;
    /// <summary>
    /// Non-null while a debounced input edit is pending, and guarded by TaskSync.
    /// WaitForPreparationAsync reports completion immediately while it is set.
    /// </summary>
    private CancellationTokenSource? _inputEditCancellation;
    internal MainWindowViewModel(
        IViewModelServices? services,
        TimeProvider? timeProvider,
        IPreviewBackend? backend,
        InputProbe? probe,
        FrameCache? cache,
        Func<Y4mFrame, CancellationToken, Task<byte[]>>? converter,
        IPreviewBackend? backgroundBackend = null,
        bool beforeEnabled = true,
        OwnedPreviewDependencies? owned = null,
        TimeSpan? debounceOverride = null,
        Func<string, string, CancellationToken, Task<string>>? readTextOverride = null,
        PreviewTimeouts? timeouts = null)
    {
        // Owned mode requires a backend that implements IRawOwnedBackend, a background backend
        // that is null or also raw-owned, and a cache tied to the same scope.
        if (owned is not null)
        {
            ArgumentNullException.ThrowIfNull(backend);
            if (backend is not IRawOwnedBackend
                || backgroundBackend is not (null or IRawOwnedBackend))
            {
                throw new ArgumentException(
                    "所有権付きの画像を扱えるバックエンドが必要です。",
                    nameof(owned));
            }
            if (cache is not null && !ReferenceEquals(cache.OwnershipScope, owned.Scope))
                throw new ArgumentException(
                    "キャッシュと画像の所有範囲が一致しません。",
                    nameof(cache));
        }
        // Defaults to posting on the Avalonia UI dispatcher.
        _postToUi = owned?.PostToUi ?? (action => Avalonia.Threading.Dispatcher.UIThread.Post(action));
        _bgraPool = owned?.BgraPool ?? new(2, 256L * 1024 * 1024);
        // The adapter drops the HDR settings argument, so injected conversions never see
        // reference-white changes.
        _imageConverter = converter is null ? null : (frame, _, token) => converter(frame, token);
        _services = services ?? new AvaloniaViewModelServices();
        _clock = timeProvider ?? TimeProvider.System;
        _timeouts = timeouts ?? PreviewTimeouts.Default;
        _inputEditDelay = debounceOverride ?? TimeSpan.FromMilliseconds(150);
        // The owned scope wins. Otherwise a fresh scope is created only when no backend,
        // background backend, cache, converter or probe was injected. Any injected dependency
        // leaves the scope null.
        var rawScope = owned?.Scope ?? (
            owned is not null
            || backend is null && backgroundBackend is null
            && cache is null && converter is null && probe is null
            ? new RawOwnershipScope(new(1024L * 1024 * 1024, 64 * 1024 * 1024)) : null);
        // A default cache joins the raw scope when one exists, so cached frames and leased frames
        // share ownership accounting.
        cache ??= rawScope is null ? new(1024L * 1024 * 1024) : new(rawScope, 1024L * 1024 * 1024);
        _session = new(
            _clock, _timeouts, backend, backgroundBackend, cache, rawScope,
            probe, debounceOverride, readTextOverride, this, _postToUi, beforeEnabled);
        // Subscribed before any line is added, so every line gets the schema and a change handler.
        FilterLines.CollectionChanged += LinesChanged;
        BrowseEncoderCommand = new RelayCommand(() => RunCommand(async () => { if (await _services.BrowseEncoderAsync() is { } path) OpenEncoder(path); }));
        BrowseInputCommand = new RelayCommand(() => RunCommand(async () => { if (await _services.BrowseInputAsync() is { } path) OpenInput(path); }));
        AddFilterLineCommand = new RelayCommand(() => {
            var line = new FilterLineViewModel();
            FilterLines.Add(line);
            SelectedFilterLine = line;
        });
        AddFilterCommand = new RelayCommand(parameter => {
            if (parameter is not string name || HelpSchema?.Lookup(name) is null) return;
            var line = new FilterLineViewModel { Text = name };
            FilterLines.Add(line);
            SelectedFilterLine = line;
        });
        // Removing the selected line moves the selection to the first remaining line, or null when
        // the list is empty.
        RemoveFilterLineCommand = new RelayCommand(p => { if (p is FilterLineViewModel vm) { FilterLines.Remove(vm); if (ReferenceEquals(SelectedFilterLine, vm)) SelectedFilterLine = FilterLines.FirstOrDefault(); } });
        // The parameter is truncated to int; a non-numeric parameter steps by 0.
        StepFrameCommand = new RelayCommand(p => _session.StepFrame((int)Number(p)));
        // Pages relative to the current slider time. For example, a parameter of "-5" at 12 s
        // seeks to 7 s.
        StepSecondsCommand = new RelayCommand(p => _session.SeekTo(CurrentSeconds + Number(p), false, false, EncoderPreviewSession.NavigationOperation.Page));
        GoToStartCommand = new RelayCommand(() => _session.SeekTo(0, false, false, EncoderPreviewSession.NavigationOperation.Seek));
        // Ignored until the session knows a duration.
        GoToEndCommand = new RelayCommand(() => { if (HasDuration) _session.SeekTo(DurationSeconds, false, false, EncoderPreviewSession.NavigationOperation.Seek); });
        CommitTimeTextCommand = new RelayCommand(CommitTime);
        RefreshCommand = new RelayCommand(() => _session.Reload());
        SaveFiltersCommand = new RelayCommand(() => RunCommand(SaveFiltersAsync));
        LoadFiltersCommand = new RelayCommand(() => RunCommand(LoadFiltersAsync));
        CopyCommandLineCommand = new RelayCommand(() => RunCommand(() => _services.CopyTextAsync(EnabledOptionsText())));
        ToggleLogCommand = new RelayCommand(() => IsLogOpen = !IsLogOpen);
        // A static event, unsubscribed in BeginShutdown.
        UiLanguage.Changed += OnLanguageChanged;
        SetCompareModeCommand = new RelayCommand(parameter =>
        {
            if (parameter is PreviewCompareMode mode) CompareMode = mode;
        });
    }
    /// <summary>Runs startup initialization.</summary>
    /// <param name="restoreSettings">Whether to restore persisted settings.</param>
    public async Task InitializeAsync(bool restoreSettings = true)
    {
        // Runs once; later calls return early after initialization.
        ObjectDisposedException.ThrowIf(_session.IsDisposed, this);
        if (_session.IsInitialized) return;
        if (restoreSettings)
        {
            var settings = AppSettings.Load(_services.SettingsPath);
            // Restoring runs suspended, and before IsInitialized is set, so each setter that calls
            // InputChanged only clears state and queues nothing.
            _session.IsSuspended = true;
            Language = settings.Language;
            HdrReferenceWhiteNits = settings.HdrReferenceWhiteNits;
            EncoderPath = settings.EncoderPath;
            InputPath = settings.InputPath;
            InputArgsText = settings.InputArgsText;
            // The time is restored after the path and argument setters, which have already run
            // InputChanged's clearing steps.
            _session.RestoreTime(settings.CurrentSeconds);
            CurrentTimeText = FormatTime(CurrentSeconds, milliseconds: true);
            WindowWidth = settings.WindowWidth;
            IsTextListMode = settings.IsTextListMode;
            WindowHeight = settings.WindowHeight;
            FilterLines.Clear();
            foreach (var line in settings.FilterLines) FilterLines.Add(new() { Text = line.Text, IsEnabled = line.IsEnabled });
            _session.IsSuspended = false;
            OnPropertyChanged(nameof(CurrentSeconds));
        }
        // Automatic discovery runs only when no path was restored. The automatic flag makes
        // SaveSettingsAsync store an empty path, so discovery runs again on the next start.
        if (EncoderPath.Length == 0 && _services.FindEncoder() is { Length: > 0 } encoder)
            SetEncoderPath(encoder, automatic: true);
        _session.IsInitialized = true;
        // The restored time is validated only when settings were actually restored.
        await _session.QueuePreview(validateRestoredTime: restoreSettings);
    }
    /// <summary>Waits for the session preparation unless an input edit is still pending.</summary>
    public Task WaitForPreparationAsync()
        => _inputEditCancellation is null ? _session.Preparation : Task.CompletedTask;
    /// <summary>Waits until every tracked background preparation and preview operation finishes.</summary>
    public Task WaitForIdleAsync() => _session.WaitForIdleAsync();
    /// <summary>
    /// Builds the settings snapshot on the calling thread and writes the file on the thread pool. A
    /// failure is posted to the UI as an error instead of being thrown to the caller.
    /// </summary>
    public async Task SaveSettingsAsync(double width = 1440, double height = 900)
    {
        WindowWidth = width;
        WindowHeight = height;
        var settings = new AppSettings
        {
            EncoderPath = _isEncoderPathAutomatic ? "" : EncoderPath,
            InputPath = InputPath,
            InputArgsText = InputArgsText,
            FilterLines = [.. FilterLines.Select(line => new FilterSetting(line.Text, line.IsEnabled))],
            WindowWidth = width,
            WindowHeight = height,
            CurrentSeconds = CurrentSeconds,
            IsTextListMode = IsTextListMode,
            Language = Language,
            HdrReferenceWhiteNits = HdrReferenceWhiteNits,
        };
        try { await Task.Run(() => settings.Save(_services.SettingsPath)).ConfigureAwait(false); }
        catch (Exception exception) { await _session.PostAsync(() => ShowExceptionError(AppMessages.SaveSettingsFailed, "", exception)).ConfigureAwait(false); }
    }
    /// <summary>Gets or sets the user-selected encoder executable or command name.</summary>
    public string EncoderPath { get => _encoderPath; set => SetEncoderPath(value ?? "", automatic: false); }
    /// <summary>Whether the visible encoder path was selected by automatic discovery.</summary>
    public bool IsEncoderPathAutomatic => _isEncoderPathAutomatic;
    /// <summary>
    /// The automatic flag is updated even when the path is unchanged. A real path change cancels
    /// encoder initialization and clears the description, metadata, help index, schema (which also
    /// empties the catalog) and help text, then runs InputChanged.
    /// </summary>
    void SetEncoderPath(string value, bool automatic)
    {
        if (_isEncoderPathAutomatic != automatic) { _isEncoderPathAutomatic = automatic; OnPropertyChanged(nameof(IsEncoderPathAutomatic)); OnPropertyChanged(nameof(EncoderDescription)); }
        if (SetProperty(ref _encoderPath, value, nameof(EncoderPath))) { _session.CancelEncoderInitializationTracked(); EncoderDescription = ""; _session.ClearMetadata(); _helpIndex = new(""); HelpSchema = null; HelpText = ""; InputChanged(); }
    }

    /// <summary>Gets or sets the input video path selected by the user.</summary>
    public string InputPath { get => _inputPath; set { if (SetProperty(ref _inputPath, value ?? "")) InputChanged(); } }
    /// <summary>Gets a short encoder version/name description for the status area.</summary>
    public string EncoderDescription { get => _isEncoderPathAutomatic && _encoderDescription.Length != 0 ? $"{_encoderDescription} ({AppMessages.AutomaticallySelected})" : _isEncoderPathAutomatic ? AppMessages.AutomaticallySelected : _encoderDescription; set => SetProperty(ref _encoderDescription, value); }

    /// <summary>Gets or sets the extra input options.</summary>
    public string InputArgsText { get => _inputArgsText; set { if (SetProperty(ref _inputArgsText, value ?? "")) InputChanged(); } }
    /// <summary>
    /// Changing the selected line refreshes the help text for its option.
    /// </summary>
    public FilterLineViewModel? SelectedFilterLine
    {
        get => _selectedFilterLine;
        set { if (SetProperty(ref _selectedFilterLine, value)) UpdateHelp(); }
    }
    /// <summary>Gets or sets the text/list editor mode.</summary>
    public bool IsTextListMode { get => _isTextListMode; set => SetProperty(ref _isTextListMode, value); }
    /// <summary>
    /// Setting a new schema pushes it to every filter line and rebuilds the catalog.
    /// </summary>
    public HelpSchema? HelpSchema
    {
        get => _helpSchema;
        private set
        {
            if (!SetProperty(ref _helpSchema, value)) return;
            foreach (var line in FilterLines) line.HelpSchema = value;
            RefreshFilterCatalog();
        }
    }
    /// <summary>
    /// Rebuilds the filter catalog from the current schema; an empty catalog results when there is
    /// no schema.
    /// </summary>
    void RefreshFilterCatalog()
    {
        FilterCatalog.Clear();
        // Categories appear in this order. Unlisted categories sort after all of them, ties sort
        // by ordinal name, and "other" is excluded from the catalog.
        string[] categoryOrder = ["deinterlace", "denoise", "edge", "deband", "color", "resize", "framerate", "overlay", "ai", "other"];
        foreach (var option in (HelpSchema?.Options ?? [])
            .Where(option => option.Category != "other")
            .OrderBy(option => { int index = Array.IndexOf(categoryOrder, option.Category); return index < 0 ? categoryOrder.Length : index; })
            .ThenBy(option => option.Name, StringComparer.Ordinal))
            FilterCatalog.Add(new(
                option.Name,
                option.Name.StartsWith("--vpp-", StringComparison.Ordinal) ? option.Name[6..] : option.Name,
                HelpCategories.DisplayName(option.Category),
                option.Description.Split('\n')[0]));
        UpdateCatalogUsage();
    }
    /// <summary>
    /// Marks catalog items whose option name matches some line's option name, ignoring case.
    /// </summary>
    void UpdateCatalogUsage()
    {
        foreach (var item in FilterCatalog)
            item.IsInUse = FilterLines.Any(line => line.OptionName.Equals(item.OptionName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Gets the exact --help option description.</summary>
    public string HelpText { get => _helpText; set => SetProperty(ref _helpText, value); }
    /// <summary>Gets the latest converted BGRA preview bitmap.</summary>
    public Bitmap? PreviewImage
    {
        get => _previewImage;
        // The previous bitmap is disposed only after replacement. Assigning null also tells the
        // session to clear the after presentation.
        set { var previous = _previewImage; if (SetProperty(ref _previewImage, value)) { previous?.Dispose(); if (value is null) _session.ClearAfterPresentation(); } }
    }

    /// <summary>Gets or sets the displayed width, scaled by SAR only when UseSar is true.</summary>
    public double DisplayWidth { get => _displayWidth; set => SetProperty(ref _displayWidth, value); }
    /// <summary>Gets or sets the displayed height.</summary>
    public double DisplayHeight { get => _displayHeight; set => SetProperty(ref _displayHeight, value); }
    /// <summary>Gets or sets the visible time text.</summary>
    public string CurrentTimeText { get => _currentTimeText; set => SetProperty(ref _currentTimeText, value ?? ""); }
    /// <summary>Gets or sets the slider time in seconds.</summary>
    public double CurrentSeconds
    {
        // Both the value and the slider handling live in the session; setting it goes through
        // SliderChanged rather than a direct seek.
        get => _session.CurrentSeconds;
        set => _session.SliderChanged(value);
    }
    /// <summary>
    /// Both values are stored in the session; these properties only expose them for binding.
    /// </summary>
    public double DurationSeconds { get => _session.DurationSeconds; set => _session.DurationSeconds = value; }
    public bool HasDuration { get => _session.HasDuration; set => _session.HasDuration = value; }
    /// <summary>Gets or sets human-readable duration; never used for seeking.</summary>
    public string DurationText { get => _durationText; set => SetProperty(ref _durationText, value); }
    /// <summary>Gets or sets whether preview work is in progress.</summary>
    public bool IsBusy { get => _isBusy; set => SetProperty(ref _isBusy, value); }
    /// <summary>Gets or sets the status line.</summary>
    public string StatusText { get => _statusText; set => SetProperty(ref _statusText, value); }
    /// <summary>Gets or sets the error text.</summary>
    public string ErrorText { get => _errorText; set => SetProperty(ref _errorText, value); }
    /// <summary>Gets or sets the diagnostic log panel text.</summary>
    public string LogText { get => _logText; set => SetProperty(ref _logText, value); }
    /// <summary>Gets or sets whether the diagnostics log is expanded.</summary>
    public bool IsLogOpen { get => _isLogOpen; set => SetProperty(ref _isLogOpen, value); }
    /// <summary>Gets or sets the elapsed preview time label.</summary>
    public string ElapsedText { get => _elapsedText; set => SetProperty(ref _elapsedText, value); }
    /// <summary>
    /// Set by ShowInputInfo.
    /// </summary>
    public string InputInfoText { get => _inputInfoText; set => SetProperty(ref _inputInfoText, value); }

    public ICommand BrowseEncoderCommand { get; }
    public ICommand BrowseInputCommand { get; }
    public ICommand AddFilterLineCommand { get; }
    public ICommand AddFilterCommand { get; }
    public ICommand RemoveFilterLineCommand { get; }
    public ICommand StepFrameCommand { get; }
    public ICommand StepSecondsCommand { get; }
    public ICommand GoToStartCommand { get; }
    public ICommand GoToEndCommand { get; }
    public ICommand CommitTimeTextCommand { get; }
    public ICommand RefreshCommand { get; }
    public ICommand SaveFiltersCommand { get; }
    public ICommand LoadFiltersCommand { get; }
    public ICommand CopyCommandLineCommand { get; }
    public ICommand ToggleLogCommand { get; }
    /// <summary>Pauses looping playback before slider editing; does no new seek by itself.</summary>
    public void BeginSeekDrag() => _session.BeginSeekDrag();
    /// <summary>Commits exactly one latest-only seek for the slider release value.</summary>
    public void EndSeekDrag(double seconds) => _session.EndSeekDrag(seconds);

    /// <summary>
    /// Called whenever the input path, arguments or encoder change. The pool is retired first.
    /// Input info and the loaded interval are cleared under forced suspension, and the caller's
    /// suspension state is restored afterwards. Preview work is then queued only when the session
    /// is initialized, not suspended by the caller and not disposed.
    /// </summary>
    private void InputChanged(bool bypassDebounce = false)
    {
        _bgraPool.Retire();
        bool suspended = _session.IsSuspended;
        _session.IsSuspended = true;
        try
        {
            _session.ClearInputInfo();
            // Input identity changes cannot preserve loaded/window coordinates, even when the
            // selected path remains the same.
            _session.ClearInterval();
        }
        finally { _session.IsSuspended = suspended; }
        if (!_session.IsInitialized || _session.IsSuspended || _session.IsDisposed) return;
        _session.DiscardInputRequests();
        // Confirmed paths cancel any pending debounce and queue at once; typed edits wait for the
        // debounce delay.
        if (bypassDebounce)
        {
            CancelInputEdit();
            _ = _session.QueuePreview();
        }
        else ScheduleInputEdit();
    }
    /// <summary>
    /// Handles every collection change the same way, whatever the action. Added lines receive the
    /// schema and a handler, and removed lines are unsubscribed.
    /// </summary>
    private void LinesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        foreach (var line in _observedLines.Where(line => !FilterLines.Contains(line)).ToArray())
        {
            line.PropertyChanged -= LineChanged; _observedLines.Remove(line);
        }
        foreach (var line in FilterLines.Where(line => !_observedLines.Contains(line)))
        {
            line.HelpSchema = HelpSchema;
            line.PropertyChanged += LineChanged;
            _observedLines.Add(line);
        }
        UpdateCatalogUsage();
        // Adding, removing or clearing lines refreshes the preview without debounce.
        FiltersChanged(true);
    }
    private void LineChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Text edits are debounced, while IsEnabled toggles refresh at once. Other properties do
        // not trigger a preview.
        if (e.PropertyName is nameof(FilterLineViewModel.Text) or nameof(FilterLineViewModel.IsEnabled))
        {
            UpdateCatalogUsage();
            FiltersChanged(e.PropertyName == nameof(FilterLineViewModel.IsEnabled));
        }
        if (ReferenceEquals(sender, SelectedFilterLine)) UpdateHelp();
    }
    private void FiltersChanged(bool bypassDebounce = false)
        => _session.FiltersChanged(bypassDebounce);
    /// <summary>
    /// Skipped before initialization unless a help index is already loaded, so restoring lines at
    /// startup does not overwrite the help text with an empty lookup.
    /// </summary>
    private void UpdateHelp()
    {
        if (_session.IsInitialized || _helpIndex.OptionNames.Count > 0)
            HelpText = _helpIndex.Lookup(SelectedFilterLine?.OptionName ?? "");
    }
    private void ShowError(string message, string diagnostics)
        => ShowErrorCore(message, diagnostics, null);
    private void ShowExceptionError(string message, string diagnostics, Exception? exception)
        => ShowErrorCore(message, diagnostics, exception);
    void ShowErrorCore(string message, string diagnostics, Exception? exception)
    {
        if (PerfTrace.Enabled) PerfTrace.Write("vm.error", new { message, diagnostics, exception = exception?.ToString() });
        IsBusy = false;
        StatusText = AppMessages.Error;
        LogText = _session.AppendBeforeFallbackDiagnostic(
            EncoderPreviewSession.AppendExceptionDetails(diagnostics, exception));
        var lines = diagnostics.Split('\n');
        string summary = string.Join(Environment.NewLine, lines.TakeLast(6));
        string? capacity = lines.FirstOrDefault(line =>
            line.Contains("preview window keyframe buffer exceeds ", StringComparison.Ordinal)
            || line.Contains("preview window keyframe not found within ", StringComparison.Ordinal));
        if (capacity is not null && !summary.Contains(capacity, StringComparison.Ordinal))
            summary = capacity.TrimEnd('\r') + Environment.NewLine + summary;
        summary = EncoderPreviewSession.AppendExceptionDetails(summary, exception);
        ErrorText = string.IsNullOrWhiteSpace(summary) ? message : message + Environment.NewLine + summary;
    }
    /// <summary>
    /// Parses the typed time and seeks there. An unparsable entry shows an error and leaves the
    /// position alone.
    /// </summary>
    private void CommitTime()
    {
        if (!TryParseTime(CurrentTimeText, out var seconds)) { ShowError(AppMessages.InvalidTime, ""); return; }
        _session.SeekTo(seconds);
    }
    /// <summary>
    /// Accepts s, m:s or h:m:s, without sign or exponent. Fields after the first must be below 60,
    /// and only the last field may have a fraction. For example, "1:02:03.5" gives (1*60+2)*60+3.5
    /// = 3723.5. "1:90" and "1.5:00" are rejected, and so is an empty string.
    /// </summary>
    private static bool TryParseTime(string text, out double seconds)
    {
        seconds = 0; var parts = text.Trim().Split(':');
        if (parts.Length is < 1 or > 3) return false;
        for (int i = 0; i < parts.Length; i++)
        {
            if (!double.TryParse(parts[i], NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var n) || !double.IsFinite(n) || n < 0 || (i > 0 && n >= 60)) return false;
            if (i < parts.Length - 1 && n != Math.Floor(n)) return false;
            seconds = seconds * 60 + n;
        }
        return seconds <= TimeSpan.MaxValue.TotalSeconds;
    }
    /// <summary>
    /// Clamps to a non-negative range and rounds to whole milliseconds. Hours are not wrapped at
    /// 24. For example, 3723.5 gives total 3723500 and "1:02:03.500", or "1:02:03" without
    /// milliseconds.
    /// </summary>
    private static string FormatTime(double seconds, bool milliseconds = true)
    {
        // TimeSpan cannot represent its MaxValue boundary exactly enough to round-trip nanoseconds.
        seconds = Math.Clamp(seconds, 0, TimeSpan.MaxValue.TotalSeconds - 1);
        long total = (long)Math.Round(seconds * 1000);
        return milliseconds ? $"{total / 3_600_000}:{total / 60_000 % 60:00}:{total / 1000 % 60:00}.{total % 1000:000}"
            : $"{total / 3_600_000}:{total / 60_000 % 60:00}:{total / 1000 % 60:00}";
    }
    /// <summary>
    /// Accepts a double, an int or an invariant-culture numeric string; anything else yields 0.
    /// </summary>
    private static double Number(object? parameter) => parameter switch { double d => d, int i => i, string s when double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) => d, _ => 0 };
    /// <summary>
    /// Joins the trimmed text of enabled lines that tokenize to at least one token, separated by
    /// spaces.
    /// </summary>
    private string EnabledOptionsText() => string.Join(" ",
        FilterLines.Where(line => line.IsEnabled && OptionTextParser.TokenizeLine(line.Text).Count > 0).Select(line => line.Text.Trim()));
    /// <summary>
    /// Disabled lines are written with a "# " prefix, in UTF-8 without a BOM, joined with the
    /// platform newline. LoadFiltersAsync reverses this format.
    /// </summary>
    private async Task SaveFiltersAsync()
    {
        string? path = await _services.ChooseSaveFiltersAsync();
        if (path is null) return;
        await File.WriteAllTextAsync(path, string.Join(Environment.NewLine, FilterLines.Select(line => line.IsEnabled ? line.Text : "# " + line.Text)), new UTF8Encoding(false));
    }
    /// <summary>
    /// A '#' line becomes a disabled filter only when, after '#' and one optional space, its first
    /// token is "--" plus an ASCII letter or digit. For example, "# --vpp-resize algo=x" loads
    /// disabled as "--vpp-resize algo=x". "#note" stays an enabled line with its raw text.
    /// </summary>
    private async Task LoadFiltersAsync()
    {
        string? path = await _services.ChooseLoadFiltersAsync();
        if (path is null) return;
        string text = await File.ReadAllTextAsync(path);
        // Lines are rebuilt while suspended, and one preview is queued after the rebuild.
        _session.IsSuspended = true;
        try
        {
            FilterLines.Clear();
            foreach (var raw in text.Replace("\r\n", "\n").Split('\n'))
            {
                string line = raw.TrimStart();
                if (line.StartsWith('#'))
                {
                    string payload = line[1..];
                    if (payload.StartsWith(' ')) payload = payload[1..];
                    string? option = OptionTextParser.TokenizeLine(payload).FirstOrDefault();
                    if (option is { Length: > 2 } && option.StartsWith("--", StringComparison.Ordinal)
                        && char.IsAsciiLetterOrDigit(option[2]))
                    { FilterLines.Add(new() { Text = payload, IsEnabled = false }); continue; }
                }
                FilterLines.Add(new() { Text = raw });
            }
            SelectedFilterLine = FilterLines.FirstOrDefault();
        }
        finally { _session.IsSuspended = false; }
        _ = _session.QueuePreview();
    }
    /// <summary>
    /// Runs a command as work tracked by the session. Any exception is posted to the UI and shown,
    /// unless the session has been disposed by then.
    /// </summary>
    private void RunCommand(Func<Task> command) => _session.Track(async () =>
    {
        try { await command(); }
        catch (Exception exception)
        {
            await _session.PostAsync(() =>
            {
                if (!_session.IsDisposed) ShowExceptionError(AppMessages.OperationFailed, "", exception);
            }).ConfigureAwait(false);
        }
    });
    /// <summary>
    /// Takes the first non-empty line of the version output, or the encoder file name when there is
    /// none. A recognized product name and version become a short label, for example "QSVEncC ...
    /// 7.50" gives "QSVEnc 7.50". Otherwise the line is cut to 48 characters plus an ellipsis.
    /// </summary>
    private static string DescribeEncoder(string version, string encoder)
    {
        string first = version.Split('\n', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.Trim()
            ?? Path.GetFileName(encoder);
        var match = System.Text.RegularExpressions.Regex.Match(first,
            @"\b(NVEncC?|QSVEncC?|VCEEncC?|rkmppenc)\b.*?\b(\d+\.\d+(?:\.\d+)?)\b",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        if (match.Success)
        {
            string implementation = match.Groups[1].Value;
            if (implementation.Equals("rkmppenc", StringComparison.OrdinalIgnoreCase))
                implementation = "rkmppenc";
            else if (implementation.EndsWith("EncC", StringComparison.OrdinalIgnoreCase)) implementation = implementation[..^1];
            return implementation + " " + match.Groups[2].Value;
        }
        return first.Length <= 48 ? first : first[..48] + "…";
    }
    /// <summary>
    /// Disposal is delegated to the session, which calls BeginShutdown on this host.
    /// </summary>
    public ValueTask DisposeAsync() => _session.DisposeAsync();
    public void OpenInput(string path) => SetConfirmedPath(() => InputPath = path);
    public void OpenEncoder(string path) => SetConfirmedPath(() => EncoderPath = path);
    /// <summary>
    /// The setter runs suspended, so its own InputChanged stops after clearing. Then one
    /// InputChanged runs without debounce, so even re-picking the same path queues a preview.
    /// </summary>
    void SetConfirmedPath(Action setPath)
    {
        bool suspended = _session.IsSuspended; _session.IsSuspended = true;
        try { setPath(); } finally { _session.IsSuspended = suspended; }
        InputChanged(bypassDebounce: true);
    }
    /// <summary>
    /// Cancels the pending edit without clearing the field; the edit task's finally clears it.
    /// Holding TaskSync means Cancel never runs after that finally has cleared the field and moved
    /// on to dispose the source.
    /// </summary>
    void CancelInputEdit()
    {
        lock (_session.TaskSync)
        {
            var active = _inputEditCancellation;
            if (active is null) return;
            active.Cancel();
        }
    }
    /// <summary>
    /// Replaces any pending edit with a new delayed one linked to the session lifetime. The delay
    /// uses _clock, so an injected TimeProvider controls it.
    /// </summary>
    void ScheduleInputEdit()
    {
        CancelInputEdit();
        var cancellation = CancellationTokenSource.CreateLinkedTokenSource(_session.LifetimeToken);
        lock (_session.TaskSync) _inputEditCancellation = cancellation;
        _session.Track(async () =>
        {
            try
            {
                await Task.Delay(_inputEditDelay, _clock, cancellation.Token).ConfigureAwait(false);
                var preparation = Task.CompletedTask;
                await _session.PostAsync(() =>
                {
                    // Cancellation is checked again on the UI thread, because an edit may have
                    // arrived while this post was queued.
                    if (_session.IsDisposed || cancellation.IsCancellationRequested) return;
                    lock (_session.TaskSync)
                        if (ReferenceEquals(_inputEditCancellation, cancellation))
                            _inputEditCancellation = null;
                    // The queued preparation is captured and awaited below, so session tracking
                    // covers the whole preview and not just the delay.
                    preparation = _session.QueuePreview();
                }).ConfigureAwait(false);
                await preparation.ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
            finally
            {
                lock (_session.TaskSync)
                    if (ReferenceEquals(_inputEditCancellation, cancellation))
                        _inputEditCancellation = null;
                cancellation.Dispose();
            }
        });
    }
    /// <summary>
    /// Backed by the global UiLanguage preference rather than by a field.
    /// </summary>
    public string Language { get => UiLanguage.Preference; set => UiLanguage.Set(value); }
    /// <summary>
    /// The Changed event may arrive on any thread. The refresh runs inline on the UI thread and is
    /// posted otherwise, and it is skipped once disposed.
    /// </summary>
    private void OnLanguageChanged()
    {
        void Refresh()
        {
            if (_session.IsDisposed) return;
            OnPropertyChanged(nameof(Language));
            OnPropertyChanged(nameof(EncoderDescription));
            foreach (var line in FilterLines) line.RefreshLanguage();
            RefreshFilterCatalog();
            RefreshColorInfo();
        }
        if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess()) Refresh();
        else _postToUi(Refresh);
    }
    /// <summary>
    /// Snapshots the settings and revision under the lock, then converts using the session lifetime
    /// token. On the UI thread, an HDR frame converted under an older revision is requeued for
    /// another conversion. SDR frames are applied regardless of revision, since the setting does
    /// not affect them.
    /// </summary>
    async Task IEncoderPreviewHost.ConvertAndPresentAsync(EncoderPreviewSession.ImageWork image)
    {
        long displaySettingsRevision;
        HdrDisplaySettings displaySettings;
        lock (_session.TaskSync)
        {
            displaySettings = _hdrDisplaySettings;
            displaySettingsRevision = _hdrDisplaySettingsRevision;
        }
        await WithConvertedBgraAsync(image.Frame, displaySettings, _session.LifetimeToken, async data =>
        {
            if (PerfTrace.Enabled)
                PerfTrace.Write("vm.convert.end", new { traceId = image.TraceId,
                    generation = image.Generation, before = image.Before,
                    xts = image.Frame.Xts, bytes = data.Length });
            await _session.PostAsync(() =>
            {
                if (displaySettingsRevision != Volatile.Read(ref _hdrDisplaySettingsRevision)
                    && YuvToBgra.GetColorInfo(image.Frame.Header).IsHdr)
                {
                    _session.RequeueForDisplaySettings(image);
                    return;
                }
                ApplyImage(image, data);
            }).ConfigureAwait(false);
        }).ConfigureAwait(false);
    }
    /// <summary>
    /// The bitmap is built inside the factory, and the returned action assigns it. Display-only
    /// work skips the size recalculation.
    /// </summary>
    private void ApplyImage(EncoderPreviewSession.ImageWork image, byte[] data)
        => _session.ApplyImage(image, () =>
        {
            var bitmap = CreateBitmap(image.Frame, data, image.TraceId);
            return () =>
            {
                if (!image.DisplayOnly) RecalculateDisplaySizes();
                if (image.Before) BeforeImage = bitmap;
                else PreviewImage = bitmap;
            };
        });
    PreviewProgress IEncoderPreviewHost.Progress
    {
        // Any unmapped progress value throws.
        set => StatusText = value switch
        {
            PreviewProgress.Processing => AppMessages.Processing,
            PreviewProgress.ProbingInput => AppMessages.ProbingInput,
            PreviewProgress.SelectEncoderAndInput => AppMessages.SelectEncoderAndInput,
            PreviewProgress.Done => AppMessages.Done,
            PreviewProgress.DoneCache => AppMessages.DoneCache,
            PreviewProgress.DoneTargetNotReached => AppMessages.DoneTargetNotReached,
            PreviewProgress.Start => AppMessages.Start,
            PreviewProgress.End => AppMessages.End,
            PreviewProgress.Error => AppMessages.Error,
            _ => throw new ArgumentOutOfRangeException(nameof(value)),
        };
    }
    /// <summary>
    /// Built from the current text fields at call time, so edits made afterwards do not affect a
    /// configuration already taken.
    /// </summary>
    EncoderPreviewConfiguration IEncoderPreviewHost.GetConfiguration(string encoder, string input)
        => new(encoder, input,
            OptionTextParser.ParseText(InputArgsText),
            OptionTextParser.Parse(FilterLines.Select(line => new OptionLine(line.Text, line.IsEnabled))));
    IReadOnlyList<string> IEncoderPreviewHost.GetInputArgs()
        => OptionTextParser.ParseText(InputArgsText);
    /// <summary>
    /// Setting HelpSchema pushes the schema to the lines and rebuilds the catalog.
    /// </summary>
    void IEncoderPreviewHost.ApplyMetadata(string encoder, EncoderPreviewMetadata metadata)
    {
        EncoderDescription = DescribeEncoder(metadata.Version, encoder);
        _helpIndex = metadata.HelpIndex;
        HelpSchema = new(metadata.Help);
    }
    void IEncoderPreviewHost.MetadataUnavailable(string message)
    {
        // Without metadata, the description falls back to the encoder's file name.
        EncoderDescription = Path.GetFileName(EncoderPath);
        HelpText = AppMessages.HelpUnavailable + message;
    }
    void IEncoderPreviewHost.MetadataReady() => UpdateHelp();
    void IEncoderPreviewHost.ShowInputInfo(InputInfo info)
    {
        // The SAR suffix appears only when both terms are positive and differ. For example,
        // 720x480 at SAR 32:27 and 29.97 fps shows "720x480 (SAR 32:27)  29.97fps".
        string sar = info.SarNum > 0 && info.SarDen > 0 && info.SarNum != info.SarDen
            ? $" (SAR {info.SarNum}:{info.SarDen})" : "";
        InputInfoText = $"{info.Width}x{info.Height}{sar}  {info.Fps:0.###}fps";
    }
    void IEncoderPreviewHost.ShowExceptionError(string message, string diagnostics, Exception? exception)
        => ShowExceptionError(message, diagnostics, exception);
    void IEncoderPreviewHost.CancelInputEdit() => CancelInputEdit();
    void IEncoderPreviewHost.ClearBeforeImage() => BeforeImage = null;
    void IEncoderPreviewHost.StateChanged(string property) => OnPropertyChanged(property);
    void IEncoderPreviewHost.ShowTime(double seconds) => CurrentTimeText = FormatTime(seconds);
    void IEncoderPreviewHost.ShowDuration(double? seconds)
        => DurationText = seconds is double d ? FormatTime(d, milliseconds: false) : "";
    void IEncoderPreviewHost.ShowElapsed(double seconds) => ElapsedText = AppMessages.Elapsed(seconds);
    void IEncoderPreviewHost.ShowPreviewFailure(PreviewFailureKind kind, string diagnostics, Exception? exception)
        => ShowExceptionError(kind == PreviewFailureKind.NoDisplayableFrames ? AppMessages.NoDisplayableFrames : AppMessages.ImageDisplayFailed, diagnostics, exception);
    /// <summary>
    /// Disposes the buffer pool and detaches from the static language event, so a disposed view
    /// model is no longer kept alive by it.
    /// </summary>
    void IEncoderPreviewHost.BeginShutdown()
    {
        _bgraPool.Dispose();
        UiLanguage.Changed -= OnLanguageChanged;
    }
    void IEncoderPreviewHost.ClearAfterImage() => PreviewImage = null;
    void IEncoderPreviewHost.RefreshColorInfo() => RefreshColorInfo();
    internal IReadOnlyList<PreviewFrameReference> NavigationFrames(
        PreviewRequest request, PreviewSegmentSnapshot segment) =>
        _session.NavigationFrames(request, segment);
}
