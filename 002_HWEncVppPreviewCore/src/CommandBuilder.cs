/*
 * Turns a preview request into encoder command-line arguments. CapabilitiesFromHelp reduces a
 * parsed help listing to flags for the optional switches. Plan converts the target time and
 * margins into a seek point and a frame count. BuildServer calls Plan, then appends reader, input,
 * seek, frame, filter and fixed options in a set order. The reader type, taken from the file
 * extension and the input switches, decides which capability-gated reader options are added.
 */
namespace HWEncVppPreview.Core;

using System.Globalization;

public static class CommandBuilder
{
    public static PreviewCapabilities CapabilitiesFromHelp(HelpIndex? help)
    {
        // With no help listing, every optional switch is treated as unsupported, so none of them
        // is ever emitted.
        if (help == null) return new PreviewCapabilities(false, false, false, false, false, false, false, false);
        // Argument order is timestamp passthrough, OpenCL task threads, the five colour options,
        // then the script-directory switch. Names are matched exactly and case-sensitively.
        return new PreviewCapabilities(
            help.OptionNames.Contains("--timestamp-passthrough", StringComparer.Ordinal),
            help.OptionNames.Contains("--opencl-task-threads", StringComparer.Ordinal),
            help.OptionNames.Contains("--colormatrix", StringComparer.Ordinal),
            help.OptionNames.Contains("--colorprim", StringComparer.Ordinal),
            help.OptionNames.Contains("--transfer", StringComparer.Ordinal),
            help.OptionNames.Contains("--colorrange", StringComparer.Ordinal),
            help.OptionNames.Contains("--chromaloc", StringComparer.Ordinal),
            help.OptionNames.Contains("--vpy-assume-script-dir", StringComparer.Ordinal));
    }

    public static PreviewPlan Plan(PreviewRequest req)
    {
        if (req.Fps <= 0)
            throw new ArgumentException(CoreText.FpsPositive, nameof(req));
        if (req.TargetSeconds < 0 || req.PreMarginSeconds < 0 || req.PostMarginSeconds < 0)
            throw new ArgumentException(CoreText.TimeMarginNonnegative, nameof(req));

        // Capping the pre-margin at the target keeps the seek from going below zero. For example,
        // target 0.5 s with a 2 s margin gives 0 ms and no seek.
        var seekRaw = Math.Min(req.PreMarginSeconds, req.TargetSeconds);
        var seekMs = (long)Math.Round((req.TargetSeconds - seekRaw) * 1000.0, MidpointRounding.AwayFromZero);
        if (req.SeekSecondsOverride is { } overrideSeconds)
        {
            if (!double.IsFinite(overrideSeconds) || overrideSeconds < 0)
                throw new ArgumentException(CoreText.SeekNonnegative, nameof(req));
            seekMs = (long)Math.Round(overrideSeconds * 1000.0, MidpointRounding.AwayFromZero);
        }
        // The seek is rounded to whole milliseconds, and null means no --seek is written. The read
        // offset below uses this rounded value, not the raw one.
        double? seekSeconds = seekMs <= 0 ? null : seekMs / 1000.0;

        var targetReadSeconds = req.TargetSeconds - (seekSeconds ?? 0);
        // Worked case: target 10, pre 2, post 1, fps 30 gives seek 8, read offset 2, and ceil(3*30
        // - 1e-9) + 1 = 91 frames. The epsilon stops float error just above a whole product from
        // adding a frame.
        var frameCount = (int)Math.Ceiling((targetReadSeconds + req.PostMarginSeconds) * req.Fps - 1e-9) + 1;
        return new PreviewPlan(seekSeconds, targetReadSeconds, frameCount);
    }

    public static string[] BuildServer(PreviewRequest req)
    {
        var plan = Plan(req);
        var args = new List<string>();
        // Capability-derived reader options are placed before the caller's input arguments and the
        // -i path.
        args.AddRange(BuildReaderArguments(req.InputFile, req.InputArgs, req.Capabilities));
        args.AddRange(req.InputArgs);
        args.Add("-i");
        args.Add(req.InputFile);
        if (plan.SeekSeconds is { } seek)
        {
            args.Add("--seek");
            args.Add(FormatSeek(seek));
        }

        // Continuous requests omit --frames, so the planned frame count is not passed.
        if (!req.Continuous)
        {
            args.Add("--frames");
            args.Add(plan.FrameCount.ToString(CultureInfo.InvariantCulture));
        }

        args.AddRange(req.VppArgs);
        args.AddRange(["--log-opt", "color=false"]);
        if (req.Capabilities.TimestampPassthrough)
            args.Add("--timestamp-passthrough");
        if (req.Capabilities.OpenClTaskThreads)
            args.AddRange(["--opencl-task-threads", "0"]);
        return args.ToArray();
    }

    internal static string[] BuildReaderArguments(
        string inputFile, IReadOnlyList<string> inputArgs, PreviewCapabilities capabilities,
        bool includeColorAuto = true)
    {
        var args = new List<string>();
        var reader = ResolveInputReader(inputFile, inputArgs);
        // Colour switches set to auto are added only for the AvFormat reader, when the caller
        // allows it and help listed each switch. The script-directory switch ignores
        // includeColorAuto.
        if (includeColorAuto && reader == InputReader.AvFormat)
        {
            if (capabilities.ColorMatrix)
                args.AddRange(["--colormatrix", "auto"]);
            if (capabilities.ColorPrimaries)
                args.AddRange(["--colorprim", "auto"]);
            if (capabilities.Transfer)
                args.AddRange(["--transfer", "auto"]);
            if (capabilities.ColorRange)
                args.AddRange(["--colorrange", "auto"]);
            if (capabilities.ChromaLocation)
                args.AddRange(["--chromaloc", "auto"]);
        }

        if (reader == InputReader.VapourSynth && capabilities.VpyAssumeScriptDir)
            args.Add("--vpy-assume-script-dir");
        return args.ToArray();
    }

    private enum InputReader
    {
        AvFormat,
        VapourSynth,
        Other,
    }

    /// <summary>
    /// The extension sets a default, where an unknown or missing extension means AvFormat. Each
    /// recognised reader switch then overrides it in order, so the last one wins: clip.y4m with
    /// --avhw resolves to AvFormat.
    /// </summary>
    private static InputReader ResolveInputReader(string inputFile, IReadOnlyList<string> inputArgs)
    {
        var reader = Path.GetExtension(inputFile).ToLowerInvariant() switch
        {
            ".vpy" => InputReader.VapourSynth,
            ".avs" or ".avi" or ".y4m" or ".yuv" => InputReader.Other,
            _ => InputReader.AvFormat,
        };

        foreach (var arg in inputArgs)
        {
            reader = arg switch
            {
                "--avhw" or "--avsw" or "--avcuvid" or "--avqsv" or "--avvce" => InputReader.AvFormat,
                "--vpy" or "--vpy-mt" => InputReader.VapourSynth,
                "--avs" or "--avi" or "--y4m" or "--raw" or "--sm" => InputReader.Other,
                _ => reader,
            };
        }
        return reader;
    }

    /// <summary>
    /// Rounds to milliseconds and formats as H:MM:SS.mmm with unpadded, unbounded hours. For
    /// example, 3725.5 gives 1:02:05.500.
    /// </summary>
    public static string FormatSeek(double seconds)
    {
        var totalMilliseconds = (long)Math.Round(seconds * 1000.0, MidpointRounding.AwayFromZero);
        var hours = totalMilliseconds / 3_600_000;
        var minutes = totalMilliseconds / 60_000 % 60;
        var secondsPart = totalMilliseconds / 1000 % 60;
        var milliseconds = totalMilliseconds % 1000;
        return string.Create(CultureInfo.InvariantCulture, $"{hours}:{minutes:00}:{secondsPart:00}.{milliseconds:000}");
    }
}
