using HWEncVppPreview.Core;
using Xunit;

namespace HWEncVppPreview.Tests;

public class CommandBuilderTests
{
    private static readonly PreviewCapabilities All = new(true, true, true, true, true, true, true, true);

    [Fact]
    public void PlanSeeksBeforeTargetAndCountsFramesPastIt()
    {
        // Seek 7.5 s; 2.5 s up to the target plus 0.5 s after at 2 fps is 6 periods, plus frame 0.
        Assert.Equal(new PreviewPlan(7.5, 2.5, 7), CommandBuilder.Plan(new PreviewRequest { TargetSeconds = 10, PreMarginSeconds = 2.5, Fps = 2 }));
        // The pre-margin is clamped to the target, so no seek at all near the start.
        Assert.Equal(new PreviewPlan(null, 1.0, 46), CommandBuilder.Plan(new PreviewRequest { TargetSeconds = 1, Fps = 30 }));
        // An override replaces the computed seek.
        Assert.Equal(new PreviewPlan(4, 6, 196), CommandBuilder.Plan(new PreviewRequest { TargetSeconds = 10, SeekSecondsOverride = 4, Fps = 30 }));

        Assert.Throws<ArgumentException>(() => CommandBuilder.Plan(new PreviewRequest { TargetSeconds = 1, Fps = 0 }));
        Assert.Throws<ArgumentException>(() => CommandBuilder.Plan(new PreviewRequest { TargetSeconds = 1, PostMarginSeconds = -1, Fps = 30 }));
        Assert.Throws<ArgumentException>(() => CommandBuilder.Plan(new PreviewRequest { TargetSeconds = 1, SeekSecondsOverride = -1, Fps = 30 }));
    }

    [Fact]
    public void ServerArgumentsKeepTheirOrder()
    {
        var request = new PreviewRequest
        {
            InputFile = "movie.mkv",
            InputArgs = ["--avhw"],
            TargetSeconds = 3725.5,
            PreMarginSeconds = 0,
            PostMarginSeconds = 0,
            Fps = 30,
            VppArgs = ["--vpp-tweak", "brightness=0.1"],
            Capabilities = All,
        };
        Assert.Equal(
        [
            "--colormatrix", "auto", "--colorprim", "auto", "--transfer", "auto", "--colorrange", "auto", "--chromaloc", "auto",
            "--avhw", "-i", "movie.mkv", "--seek", "1:02:05.500", "--frames", "1",
            "--vpp-tweak", "brightness=0.1", "--log-opt", "color=false", "--timestamp-passthrough", "--opencl-task-threads", "0",
        ], CommandBuilder.BuildServer(request));

        // A .y4m input gets no colour flags, and a continuous run no frame limit.
        Assert.Equal(["-i", "in.y4m", "--log-opt", "color=false"],
            CommandBuilder.BuildServer(new PreviewRequest { InputFile = "in.y4m", TargetSeconds = 1, Fps = 30, Continuous = true }));
        // An explicit reader option overrides the extension, the last one winning.
        Assert.Equal(["--colormatrix", "auto"],
            CommandBuilder.BuildReaderArguments("in.y4m", ["--y4m", "--avsw"], new PreviewCapabilities(ColorMatrix: true)));
        Assert.Equal(["--vpy-assume-script-dir"],
            CommandBuilder.BuildReaderArguments("script.VPY", [], All));
    }
}
