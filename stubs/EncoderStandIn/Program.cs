// Stand-in for the hardware video encoder's command-line program, which needs a GPU and cannot run
// on these machines. Written from what HWEncVppPreview.Core expects of the encoder, not from any
// published encoder. It reads an 8-bit 4:2:0 .y4m given with -i, honours --seek, --frames and
// --timestamp-passthrough, checks the --vpp-* options against its own help and applies them
// (--vpp-smooth: 3x3 luma blur, --vpp-tweak: luma brightness/contrast). --preview-server serves
// runs in the preview protocol; otherwise the frames are written raw to -o (- is stdout).
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace EncoderStandIn;

internal static class Program
{
    internal const string Version = "encoder stand-in 1.0 (no GPU; 8-bit 4:2:0 y4m only; for HWEncVppPreview)";

    private static int Main(string[] args)
    {
        switch (args)
        {
            case ["--version"]:
                Console.Out.Write(Version + "\n");
                return 0;
            case ["--help"] or ["-h"]:
                Console.Out.Write(Filters.Help());
                return 0;
            case ["--preview-server"]:
                return new Server().Run();
        }
        // 単発実行（長さの問い合わせ: ... -c raw -o -）。
        try
        {
            var job = Job.Parse(args);
            if (job.Output is null) throw new StandInException("no output given (-o)");
            using var source = job.Open(Console.Error);
            using var output = job.Output == "-" ? Console.OpenStandardOutput() : File.Create(job.Output);
            foreach (var index in source.Selection(job))
                output.Write(job.Apply(source.Read(index), source));
            return 0;
        }
        catch (Exception e) when (e is StandInException or IOException or UnauthorizedAccessException or FormatException)
        {
            Console.Error.Write($"error: {e.Message}\n");
            return 1;
        }
    }
}

internal sealed class StandInException(string message) : Exception(message);

internal sealed record Param(string Name, string Type, string Default, string Text, string? Range = null, string[]? Values = null);

internal sealed record Filter(string Option, string Category, string CategoryText, string Text, string? Main, Param[] Params);

/// <summary>The --vpp-* filters: the help text and the checks both come from this one list.</summary>
internal static class Filters
{
    internal static readonly Filter[] All =
    [
        new("--vpp-smooth", "denoise", "Noise reduction", "smoothing denoise filter (3x3 luma blur)", null,
        [
            new("strength", "int", "3", "Filter strength", "0..20"),
            new("quality", "string", "normal", "Processing quality", Values: ["low", "normal", "high"]),
            new("fast", "bool", "false", "Use fast mode"),
        ]),
        new("--vpp-tweak", "color", "Color adjustment", "brightness and contrast of luma", "brightness, contrast",
        [
            new("brightness", "float", "0.0", "Brightness", "-1.0..1.0"),
            new("contrast", "float", "1.0", "Contrast", "-2.0..2.0"),
        ]),
    ];

    internal static string Help()
    {
        var name = Path.GetFileName(Environment.ProcessPath) ?? "nvencc";
        var help = new StringBuilder($"""
            {Program.Version}

            Usage: {name} [options] -i <input.y4m> -o <output|->
                   {name} --preview-server

            Input Options:
              -i <filename>                  input file (8-bit 4:2:0 y4m)
              --y4m                          read the input as y4m
              --seek <h:mm:ss.fff>           start at the first frame at or after this time
              --frames <int>                 number of frames to output

            Output Options:
              -o <filename>                  raw frames to a file, - for stdout
              -c <codec>                     output codec (raw only)
              --timestamp-passthrough        pass through input timestamps

            VPP Options:

            """);
        foreach (var filter in All)
        {
            help.Append($"  [{filter.Category}] {filter.CategoryText}\n");
            help.Append($"   {filter.Option} [<param1>=<value>][,<param2>=<value>][...]\n");
            help.Append($"                                 {filter.Text}\n");
            if (filter.Main is not null) help.Append($"    main: {filter.Main}\n");
            help.Append("    params\n");
            foreach (var p in filter.Params)
            {
                var range = p.Range is null ? "" : $", range: {p.Range}";
                help.Append($"      {p.Name}=<{p.Type}> {p.Text} (default: {p.Default}{range})\n");
                if (p.Values is not null) help.Append($"        values: {string.Join(", ", p.Values)}\n");
            }
        }
        help.Append("""

            Other Options:
              --preview-server               serve preview runs (JSON commands on stdin)
              --log-level <level>            accepted and ignored
              --log-opt <options>            accepted and ignored
              --version                      print the version
              --help                         print this help

            """);
        return help.ToString();
    }

    /// <summary>Checks "k=v,k=v" against the filter's help and returns every parameter's value.</summary>
    internal static Dictionary<string, string> Check(Filter filter, string? value)
    {
        var values = filter.Params.ToDictionary(p => p.Name, p => p.Default);
        foreach (var pair in (value ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            var (key, text) = pair.IndexOf('=') is var eq and > 0 ? (pair[..eq], pair[(eq + 1)..]) : (pair, "");
            var p = filter.Params.FirstOrDefault(p => p.Name == key)
                ?? throw new StandInException($"unknown parameter \"{key}\" for {filter.Option}");
            var ok = p.Type switch
            {
                "int" => int.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var i) && InRange(p, i),
                "float" => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) && InRange(p, d),
                "bool" => text is "true" or "false",
                _ => p.Values is null || p.Values.Contains(text),
            };
            if (!ok) throw new StandInException($"invalid value \"{text}\" for {filter.Option} {key}");
            values[key] = text;
        }
        return values;
    }

    private static bool InRange(Param p, double value)
    {
        if (p.Range is null) return true;
        var bounds = p.Range.Split("..");
        return value >= double.Parse(bounds[0], CultureInfo.InvariantCulture)
            && value <= double.Parse(bounds[1], CultureInfo.InvariantCulture);
    }

    internal static void Apply(Filter filter, Dictionary<string, string> values, byte[] frame, int width, int height)
    {
        if (filter.Option == "--vpp-smooth")
        {
            var strength = int.Parse(values["strength"], CultureInfo.InvariantCulture);
            if (strength == 0) return;
            var source = frame[..(width * height)];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    int sum = 0;
                    for (int dy = -1; dy <= 1; dy++)
                        for (int dx = -1; dx <= 1; dx++)
                            sum += source[Math.Clamp(y + dy, 0, height - 1) * width + Math.Clamp(x + dx, 0, width - 1)];
                    frame[y * width + x] = (byte)((source[y * width + x] * (20 - strength) * 9 + sum * strength + 90) / 180);
                }
        }
        else
        {
            var brightness = double.Parse(values["brightness"], CultureInfo.InvariantCulture);
            var contrast = double.Parse(values["contrast"], CultureInfo.InvariantCulture);
            for (int i = 0; i < width * height; i++)
                frame[i] = (byte)Math.Clamp(Math.Round((frame[i] - 128) * contrast + 128 + brightness * 255, MidpointRounding.AwayFromZero), 0, 255);
        }
    }
}

/// <summary>One run's command line: input, seek, frame count, timestamps and filters.</summary>
internal sealed class Job
{
    public string? Input { get; private set; }
    public string? Output { get; private set; }
    public double Seek { get; private set; }
    public int? Frames { get; private set; }
    public bool Passthrough { get; private set; }
    private readonly List<(Filter Filter, Dictionary<string, string> Values)> _vpp = [];

    public static Job Parse(IReadOnlyList<string> argv)
    {
        var job = new Job();
        for (int i = 0; i < argv.Count; i++)
        {
            var option = argv[i];
            // 値はオプションの次の、'-' で始まらないトークン。
            string? value = i + 1 < argv.Count && !argv[i + 1].StartsWith('-') ? argv[i + 1] : null;
            if (value is not null) i++;
            switch (option)
            {
                case "-i": job.Input = value; break;
                case "-o": job.Output = value ?? (i + 1 < argv.Count && argv[i + 1] == "-" ? argv[++i] : null); break;
                case "--seek": job.Seek = ParseTime(value); break;
                case "--frames":
                    job.Frames = int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var frames)
                        ? frames : throw new StandInException($"invalid value \"{value}\" for --frames");
                    break;
                case "--timestamp-passthrough": job.Passthrough = true; break;
                case "-c" when value is not ("raw" or null): throw new StandInException($"unsupported codec \"{value}\" (raw only)");
                case var vpp when vpp.StartsWith("--vpp-", StringComparison.Ordinal):
                    var filter = Filters.All.FirstOrDefault(f => f.Option == vpp)
                        ?? throw new StandInException($"unknown option {vpp}");
                    job._vpp.Add((filter, Filters.Check(filter, value)));
                    break;
                case var other when !other.StartsWith('-'): throw new StandInException($"unexpected argument \"{other}\"");
                // 他のオプション（--y4m, --log-level ... など）は受け取って無視する。
            }
        }
        if (job.Input is null) throw new StandInException("no input given (-i)");
        return job;
    }

    private static double ParseTime(string? text)
    {
        var parts = (text ?? "").Split(':');
        double seconds = 0;
        foreach (var part in parts)
            seconds = seconds * 60 + (double.TryParse(part, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var v)
                ? v : throw new StandInException($"invalid value \"{text}\" for --seek"));
        return seconds;
    }

    public Source Open(TextWriter log)
    {
        var source = new Source(Input!);
        log.Write($"y4m: source: {source.Count} frames, {source.FpsNum}/{source.FpsDen} fps\n");
        log.Write($"y4m: {source.Width}x{source.Height}, 8-bit 4:2:0, seek {Seek.ToString(CultureInfo.InvariantCulture)} s, {_vpp.Count} vpp filter(s)\n");
        return source;
    }

    public byte[] Apply(byte[] frame, Source source)
    {
        foreach (var (filter, values) in _vpp) Filters.Apply(filter, values, frame, source.Width, source.Height);
        return frame;
    }
}

/// <summary>An 8-bit 4:2:0 y4m file, with the offset of every frame's pixels.</summary>
internal sealed class Source : IDisposable
{
    private readonly FileStream _file;
    private readonly List<long> _frames = [];
    public int Width, Height, FpsNum = 25, FpsDen = 1, SarNum = 1, SarDen = 1;
    /// <summary>The input's X tags (colour matrix, range, transfer...), handed on to the output header.</summary>
    public string Tags = "";
    public readonly int FrameBytes;

    public Source(string path)
    {
        try { _file = File.OpenRead(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { throw new StandInException($"input file not found or unreadable: {path}"); }
        var header = ReadLine() ?? "";
        if (!header.StartsWith("YUV4MPEG2 ", StringComparison.Ordinal)) { _file.Dispose(); throw new StandInException($"not a y4m file: {path}"); }
        foreach (var tag in header.Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(1))
        {
            var v = tag[1..];
            switch (tag[0])
            {
                case 'W': Width = int.Parse(v, CultureInfo.InvariantCulture); break;
                case 'H': Height = int.Parse(v, CultureInfo.InvariantCulture); break;
                case 'F': (FpsNum, FpsDen) = Ratio(v); break;
                case 'A': (SarNum, SarDen) = Ratio(v); break;
                case 'X': Tags += " " + tag; break;
                case 'C' when v is not ("420" or "420jpeg" or "420mpeg2" or "420paldv"):
                    _file.Dispose();
                    throw new StandInException($"unsupported y4m colour space C{v} (8-bit 4:2:0 only)");
            }
        }
        if (SarNum == 0 || SarDen == 0) (SarNum, SarDen) = (1, 1);
        FrameBytes = Width * Height + 2 * ((Width + 1) / 2) * ((Height + 1) / 2);
        // 各 FRAME 行を読み、画素は読み飛ばして位置だけ覚える。末尾の欠けたフレームは数えない。
        while (ReadLine() is { } line && line.StartsWith("FRAME", StringComparison.Ordinal) && _file.Position + FrameBytes <= _file.Length)
        {
            _frames.Add(_file.Position);
            _file.Seek(FrameBytes, SeekOrigin.Current);
        }
    }

    public int Count => _frames.Count;

    public double Time(int index) => (double)index * FpsDen / FpsNum;

    /// <summary>The first frame at or after the seek time, then at most --frames frames.</summary>
    public IEnumerable<int> Selection(Job job)
    {
        int start = 0;
        while (start < Count && Time(start) < job.Seek - 1e-9) start++;
        var end = job.Frames is { } frames ? Math.Min(Count, start + frames) : Count;
        for (int i = start; i < end; i++) yield return i;
    }

    public byte[] Read(int index)
    {
        var frame = new byte[FrameBytes];
        _file.Position = _frames[index];
        _file.ReadExactly(frame);
        return frame;
    }

    private static (int, int) Ratio(string text)
    {
        var parts = text.Split(':');
        return (int.Parse(parts[0], CultureInfo.InvariantCulture), int.Parse(parts[1], CultureInfo.InvariantCulture));
    }

    private string? ReadLine()
    {
        var line = new StringBuilder();
        for (int b; (b = _file.ReadByte()) != '\n'; line.Append((char)b))
            if (b < 0 || line.Length > 4096) return null;
        return line.ToString();
    }

    public void Dispose() => _file.Dispose();
}

/// <summary>
/// --preview-server: READY, then JSON commands on stdin (read on their own thread); each run writes
/// BEGIN / header / FRAME / END on stdout and its log between BEGIN and END lines on stderr.
/// </summary>
internal sealed class Server
{
    private sealed record Command(string Op, long Id, string[] Argv);

    private readonly BlockingCollection<Command> _commands = new();
    private readonly ConcurrentDictionary<long, bool> _cancelled = new();
    private readonly Stream _stdout = new BufferedStream(Console.OpenStandardOutput(), 1 << 16);
    private volatile bool _quit;

    public int Run()
    {
        Write("RGYPREVIEW READY version=1 probe=1\n");
        new Thread(ReadCommands) { IsBackground = true, Name = "stdin" }.Start();
        foreach (var command in _commands.GetConsumingEnumerable())
        {
            if (_quit) break;
            if (command.Op == "probe") Probe(command);
            else RunOne(command);
        }
        return 0;
    }

    private void ReadCommands()
    {
        using var stdin = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
        while (!_quit && stdin.ReadLine() is { } line)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            try
            {
                var root = JsonDocument.Parse(line).RootElement;
                var op = root.GetProperty("op").GetString();
                switch (op)
                {
                    case "run" or "probe":
                        var argv = root.GetProperty("argv").EnumerateArray().Select(a => a.GetString() ?? "").ToArray();
                        _commands.Add(new Command(op, root.GetProperty("id").GetInt64(), argv));
                        break;
                    case "cancel":
                        _cancelled[root.GetProperty("id").GetInt64()] = true;
                        break;
                    case "quit":
                        // 実行中の run は rc=-12 で END まで書いてから終わる。
                        _quit = true;
                        break;
                    default:
                        Log($"error: unknown command \"{op}\"");
                        break;
                }
            }
            catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
            {
                Log($"error: bad command ({e.Message})");
            }
        }
        _commands.CompleteAdding();
    }

    private void Probe(Command command)
    {
        // どのフィルタも前のフレームを使わないので history=0。
        var rc = 0;
        try { Job.Parse(command.Argv); }
        catch (StandInException e) { Log($"error: {e.Message}"); rc = 1; }
        Write($"RGYPREVIEW PROBE id={command.Id} history=0 rc={rc}\n");
    }

    private void RunOne(Command command)
    {
        var id = command.Id;
        Log($"RGYPREVIEW BEGIN id={id}");
        Write($"RGYPREVIEW BEGIN id={id}\n");
        var rc = 0;
        try
        {
            var job = Job.Parse(command.Argv);
            using var source = job.Open(Console.Error);
            Write($"YUV4MPEG2 W{source.Width} H{source.Height} F{source.FpsNum}:{source.FpsDen} Ip A{source.SarNum}:{source.SarDen} C420jpeg{source.Tags}\n");
            var duration = F(1.0 * source.FpsDen / source.FpsNum);
            int? first = null;
            var written = 0;
            foreach (var index in source.Selection(job))
            {
                if (_quit || _cancelled.ContainsKey(id))
                {
                    Log("run cancelled");
                    rc = -12;
                    break;
                }
                first ??= index;
                // Xts はパススルー時は入力の絶対時刻、そうでなければシーク位置からの時刻。
                var xts = job.Passthrough ? source.Time(index) : source.Time(index) - source.Time(first.Value);
                Write($"FRAME Xts={F(xts)} Xdur={duration}\n", job.Apply(source.Read(index), source));
                written++;
            }
            if (rc == 0) Log($"encoded {written} frames");
        }
        catch (Exception e) when (e is StandInException or IOException or FormatException or OverflowException)
        {
            Log($"error: {e.Message}");
            rc = 1;
        }
        _cancelled.TryRemove(id, out _);
        Log($"RGYPREVIEW END id={id}");
        Write($"RGYPREVIEW END id={id} rc={rc}\n");
    }

    private static string F(double value) => value.ToString("R", CultureInfo.InvariantCulture);

    private static void Log(string line) => Console.Error.Write(line + "\n");

    private void Write(string line, byte[]? body = null)
    {
        _stdout.Write(Encoding.ASCII.GetBytes(line));
        if (body is not null) _stdout.Write(body);
        _stdout.Flush();
    }
}
