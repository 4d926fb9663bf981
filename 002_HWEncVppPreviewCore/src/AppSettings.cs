/*
 * Saves the application's window, input, filter and language state as indented JSON in a per-user
 * config folder, and falls back to defaults when the file is missing, unreadable or malformed.
 * Loading and saving both pass through Normalize, so callers always get non-null strings and
 * in-range numbers. Saving writes a temporary file first and then moves it over the target.
 */
using System.Text;
using System.Text.Json;

namespace HWEncVppPreview.Core;

public sealed record FilterSetting(
    string Text,
    bool IsEnabled = true);

public sealed record AppSettings
{
    public string EncoderPath { get; init; } = "";
    public string InputPath { get; init; } = "";
    public string InputArgsText { get; init; } = "";
    public IReadOnlyList<FilterSetting> FilterLines { get; init; } = [];
    public double WindowWidth { get; init; } = 1440;
    public double WindowHeight { get; init; } = 900;
    public double CurrentSeconds { get; init; }
    public bool IsTextListMode { get; init; }
    public string Language { get; init; } = "auto";
    public double HdrReferenceWhiteNits { get; init; } = 203;

    /// <summary>
    /// On Windows this resolves under the roaming application data folder, and on other systems
    /// under the .config folder in the user's home directory.
    /// </summary>
    public static string DefaultPath => Path.Combine(
        OperatingSystem.IsWindows()
            ? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config"),
        "HWEncVppPreview",
        "settings.json");

    static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public static AppSettings Load(string? path = null)
    {
        try
        {
            string candidate = path ?? DefaultPath;
            var settings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(candidate));
            // A file holding just the JSON literal null deserializes to null, and that case gets
            // default settings.
            return Normalize(settings ?? new());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // Only I/O, access and JSON parse errors become defaults; any other exception reaches
            // the caller.
            return new();
        }
    }

    public void Save(string? path = null)
    {
        string filePath = Path.GetFullPath(path ?? DefaultPath);
        string directory = Path.GetDirectoryName(filePath)!;
        Directory.CreateDirectory(directory);
        // The temporary file is in the same directory, so a failed write leaves the existing
        // settings file untouched.
        string tempPath = Path.Combine(directory, ".settings-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            var normalizedSettings = Normalize(this);
            // UTF8Encoding(false) writes the file without a byte order mark.
            File.WriteAllText(tempPath, JsonSerializer.Serialize(normalizedSettings, JsonOptions), new UTF8Encoding(false));
            File.Move(tempPath, filePath, true);
        }
        finally
        {
            try
            {
                // After a successful move this path no longer exists, so the delete only cleans up
                // after a failure, and its own errors are ignored.
                File.Delete(tempPath);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>
    /// Deserialization can set properties to null despite their initializers, and nulls are
    /// replaced here. Examples: width 500 becomes 960, NaN width becomes 1440, 2000 nits becomes
    /// 1000, and negative seconds become 0.
    /// </summary>
    static AppSettings Normalize(AppSettings settings) => settings with
    {
        Language = UiLanguage.Normalize(settings.Language),
        HdrReferenceWhiteNits = double.IsFinite(settings.HdrReferenceWhiteNits)
            ? Math.Clamp(settings.HdrReferenceWhiteNits, 50, 1000)
            : 203,
        EncoderPath = settings.EncoderPath ?? "",
        InputPath = settings.InputPath ?? "",
        InputArgsText = settings.InputArgsText ?? "",
        FilterLines = Array.AsReadOnly((settings.FilterLines ?? [])
            .Where(line => line is not null)
            .Select(line => line with { Text = line.Text ?? "" })
            .ToArray()),
        WindowWidth = double.IsFinite(settings.WindowWidth) && settings.WindowWidth > 0 ? Math.Max(960, settings.WindowWidth) : 1440,
        WindowHeight = double.IsFinite(settings.WindowHeight) && settings.WindowHeight > 0 ? Math.Max(600, settings.WindowHeight) : 900,
        CurrentSeconds = double.IsFinite(settings.CurrentSeconds) && settings.CurrentSeconds >= 0 ? settings.CurrentSeconds : 0
    };
}
