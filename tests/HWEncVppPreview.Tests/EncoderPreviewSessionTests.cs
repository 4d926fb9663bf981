/*
 * Runs EncoderPreviewSession on its own HeadlessHost against the StandIn encoder and a generated
 * 60-frame Y4M, and checks the views it reports after activation, seeks, frame steps, an encoder
 * error and disposal. Harness builds the session, queues every ViewChanged view into a channel,
 * and posts each operation to the host's worker. Tests read views from that channel until one
 * matches, disposing the ones they skip. The last test scans live processes to show that disposal
 * ends the preview servers the session started.
 */
using System.Threading.Channels;
using HWEncVppPreview.Core;
using Xunit;

namespace HWEncVppPreview.Tests;

[CollectionDefinition(nameof(EncoderPreviewSessionTests), DisableParallelization = true)]
public sealed class EncoderPreviewSessionCollection;

/// <summary>
/// The preview session on its own HeadlessHost, with the real server backends and the encoder
/// stand-in, built as the app builds it (raw ownership scope, 1 GiB cache). It runs alone, so the
/// stand-in processes it counts are its own.
/// </summary>
[Collection(nameof(EncoderPreviewSessionTests))]
public sealed class EncoderPreviewSessionTests
{
    /// <summary>
    /// Caps each wait for a matching view, so a stalled session fails the test instead of hanging
    /// it.
    /// </summary>
    private static readonly TimeSpan Generous = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Times are compared within this margin because values like 46/30 are not exact in binary.
    /// </summary>
    private const double Tolerance = 1e-6;

    private sealed class Harness : IAsyncDisposable
    {
        /// <summary>
        /// The channel is unbounded, so TryWrite from ViewChanged always succeeds and never blocks,
        /// whatever thread raises the event.
        /// </summary>
        private readonly Channel<EncoderPreviewView> _views = Channel.CreateUnbounded<EncoderPreviewView>();

        internal Harness(params string[] vpp)
        {
            // The session reports this input as 16x16 at 30 fps, so 60 frames last 2.0 s.
            var input = TestMedia.WriteY4m(TestMedia.NewDirectory(), 60);
            Host = new() { Configuration = new(StandIn.Executable, input, ["--y4m"], vpp) };
            // The pool arguments are read as in the pool tests: a 1 GiB total budget and a 64 MiB
            // idle budget. The frame cache shares this scope and also gets 1 GiB.
            var scope = new RawOwnershipScope(new(1024L * 1024 * 1024, 64 * 1024 * 1024));
            Session = new(TimeProvider.System, PreviewTimeouts.Default, null, null,
                new FrameCache(scope, 1024L * 1024 * 1024), scope, null, null, null, Host, null, true);
            // Every view is queued; WaitForAsync disposes the ones it does not return.
            Session.ViewChanged += view => _views.Writer.TryWrite(view);
        }

        internal EncoderPreviewSession.HeadlessHost Host { get; }
        internal EncoderPreviewSession Session { get; }

        /// <summary>Runs on the host's worker, as every session operation must.</summary>
        internal void Run(Action<EncoderPreviewSession> operation) => Host.Post(() => operation(Session));

        /// <summary>
        /// Within one posted call, the session is marked initialized, the requested time is
        /// restored, and then a preview that validates that time is queued.
        /// </summary>
        internal void Activate(double seconds = 0) => Run(session =>
        {
            session.IsInitialized = true;
            session.RestoreTime(seconds);
            session.QueuePreview(validateRestoredTime: true);
        });

        /// <summary>
        /// Returns the first matching view in arrival order and disposes each rejected one.
        /// ReadAsync throws OperationCanceledException once 60 s pass.
        /// </summary>
        internal async Task<EncoderPreviewView> WaitForAsync(Func<EncoderPreviewView, bool> match)
        {
            using var timeout = new CancellationTokenSource(Generous);
            while (true)
            {
                var view = await _views.Reader.ReadAsync(timeout.Token);
                if (match(view)) return view;
                view.Dispose();
            }
        }

        /// <summary>
        /// A view without an After frame maps to -1, which never matches the non-negative times
        /// these tests wait for.
        /// </summary>
        internal Task<EncoderPreviewView> WaitForAfterAsync(double seconds) =>
            WaitForAsync(view => Math.Abs((view.After?.Timing.InputSeconds ?? -1) - seconds) < Tolerance);

        public ValueTask DisposeAsync() => Session.DisposeAsync();
    }

    [Fact]
    public async Task ActivationReportsTheInputAndShowsAfterAndBeforeAtTheRequestedTime()
    {
        await using var harness = new Harness("--vpp-tweak", "brightness=0.2");

        // The wait requires both sides at 1.0 s and a Before that is not provisional.
        harness.Activate(1.0);
        using var view = await harness.WaitForAsync(view =>
            view.After?.Timing.InputSeconds is > 1.0 - Tolerance and < 1.0 + Tolerance &&
            view.Before is { IsProvisional: false, Timing.InputSeconds: > 1.0 - Tolerance and < 1.0 + Tolerance });

        // The input is 16x16 at 30 fps, and 60 frames give 60 / 30 = 2.0 s.
        Assert.Equal((16, 16, 30.0), (view.State.Input!.Width, view.State.Input.Height, view.State.Input.Fps));
        Assert.Equal(2.0, view.State.DurationSeconds);
        // 1.0 s は 30 フレーム目。Before は入力そのもので、After はフィルタで明るさが変わる。
        Assert.Equal(TestMedia.Frame(30, 16, 16), view.Before!.Frame.RawPixels);
        Assert.NotEqual(view.Before.Frame.RawPixels, view.After!.Frame.RawPixels);
    }

    [Fact]
    public async Task SeekAndFrameStepsShowTheFramesAtTheNewTimes()
    {
        await using var harness = new Harness();
        harness.Activate();
        (await harness.WaitForAfterAsync(0)).Dispose();

        // Seeking to 1.5 s shows frame 45 (1.5 × 30). One step forward reaches frame 46 at 46/30
        // s, and one step back returns to frame 45.
        harness.Run(session => session.SeekTo(1.5));
        using (var seek = await harness.WaitForAfterAsync(1.5))
            Assert.Equal(TestMedia.Frame(45, 16, 16), seek.After!.Frame.RawPixels);
        harness.Run(session => session.StepFrame(1));
        using (var forward = await harness.WaitForAfterAsync(46 / 30.0))
            Assert.Equal(TestMedia.Frame(46, 16, 16), forward.After!.Frame.RawPixels);
        harness.Run(session => session.StepFrame(-1));
        using var back = await harness.WaitForAfterAsync(1.5);
        Assert.Equal(TestMedia.Frame(45, 16, 16), back.After!.Frame.RawPixels);
        // CurrentSeconds after the step back is compared to six decimal places.
        Assert.Equal(1.5, back.State.CurrentSeconds, 6);
    }

    [Fact]
    public async Task AFilterTheEncoderRefusesReportsTheErrorAndItsMessage()
    {
        // The encoder rejects --vpp-nothing. The session reports an error state with the encoder's
        // text in both Error and Diagnostics, and shows no After frame.
        await using var harness = new Harness("--vpp-nothing", "level=1");

        harness.Activate();
        using var view = await harness.WaitForAsync(view => view.State.Error is not null);

        Assert.Equal(PreviewProgress.Error, view.State.Progress);
        Assert.Contains("unknown option --vpp-nothing", view.State.Error);
        Assert.Contains("error: unknown option --vpp-nothing", view.State.Diagnostics);
        Assert.Null(view.After);
    }

    [Fact]
    public async Task DisposingTheSessionStopsTheEncoderProcesses()
    {
        // Taken before the harness exists, so only servers that appear during this session count
        // as started.
        var before = PreviewServers();
        var harness = new Harness();
        harness.Activate();
        (await harness.WaitForAfterAsync(0)).Dispose();
        var started = PreviewServers().Except(before).ToArray();

        await harness.DisposeAsync();

        // NotEmpty keeps the check from passing vacuously when no server was seen at all.
        Assert.NotEmpty(started);
        Assert.Empty(PreviewServers().Intersect(started));
    }

    /// <summary>Live child processes of this test run started as preview servers.</summary>
    private static int[] PreviewServers() => [.. Directory.GetDirectories("/proc")
        .Select(Path.GetFileName).Where(name => name!.All(char.IsAsciiDigit)).Select(name => int.Parse(name!))
        .Where(pid =>
        {
            // A process can exit between the directory listing and the reads, so an IOException
            // just drops that pid.
            try
            {
                var stat = File.ReadAllText($"/proc/{pid}/stat");
                // The command name in stat is in parentheses and may contain spaces. Fields are
                // therefore split after the last ')' plus one space: field 0 is the state and
                // field 1 the parent pid.
                var fields = stat[(stat.LastIndexOf(')') + 2)..].Split(' ');
                // Zombie entries are excluded. Only direct children of this test process whose
                // command line contains --preview-server are counted.
                return fields[0] != "Z" && int.Parse(fields[1]) == Environment.ProcessId &&
                    File.ReadAllText($"/proc/{pid}/cmdline").Contains("--preview-server");
            }
            catch (IOException) { return false; }
        })];
}
