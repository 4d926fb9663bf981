/*
 * Probes a 45-frame 32x16 Y4M at 30/1 fps through the StandIn encoder; both the duration-only
 * probe and the full probe report 45 / 30 = 1.5 s.
 */
using HWEncVppPreview.Core;
using Xunit;

namespace HWEncVppPreview.Tests;

public sealed class InputProbeTests
{
    [Fact]
    public async Task ProbeReportsSizeRateAndDuration()
    {
        var input = TestMedia.WriteY4m(TestMedia.NewDirectory(), 45, 32, 16, 30, 1);
        // Ready and Input limits are raised above the defaults.
        var timeouts = PreviewTimeouts.Default with { Ready = TimeSpan.FromSeconds(30), Input = TimeSpan.FromSeconds(60) };
        await using var probe = new InputProbe(timeouts, TimeProvider.System);

        var duration = await probe.ProbeDurationAsync(StandIn.Executable, input, ["--y4m"]);
        var info = await probe.ProbeAsync(StandIn.Executable, input, ["--y4m"]);

        Assert.Equal(TimeSpan.FromSeconds(1.5), duration);
        Assert.Equal((32, 16, 30, 1, TimeSpan.FromSeconds(1.5)), (info.Width, info.Height, info.FpsNum, info.FpsDen, info.Duration));
    }
}
