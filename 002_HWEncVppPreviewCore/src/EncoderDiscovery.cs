/*
 * Looks for a known encoder by trying fixed file names for Windows or Linux, using the injected
 * existence and executable checks. Names are tried in array order, first in the given directory
 * and then, on Linux only, across the search path.
 */
namespace HWEncVppPreview.Core;

/// <summary>
/// 指定ディレクトリにあるエンコーダを探し、Linux では見つからなければ検索パスの絶対ディレクトリも探す。
/// </summary>
public static class EncoderDiscovery
{
    private static readonly string[] WindowsNames =
    [
        "QSVEncC64.exe", "NVEncC64.exe", "VCEEncC64.exe",
    ];

    private static readonly string[] LinuxNames = ["qsvencc", "nvencc", "vceencc", "rkmppenc"];

    public static string? Find(string baseDirectory, EncoderPlatform platform, string? searchPath,
        Func<string, bool> fileExists, Func<string, bool> isExecutable)
    {
        ArgumentNullException.ThrowIfNull(baseDirectory);
        ArgumentNullException.ThrowIfNull(fileExists);
        ArgumentNullException.ThrowIfNull(isExecutable);
        // Platforms other than Windows and Linux get an empty name list, so Find returns null.
        var names = platform switch
        {
            EncoderPlatform.Windows => WindowsNames,
            EncoderPlatform.Linux => LinuxNames,
            _ => [],
        };

        // The executable check runs only on Linux; on Windows, existence alone qualifies a
        // candidate.
        bool Usable(string candidate) =>
            fileExists(candidate) && (platform != EncoderPlatform.Linux || isExecutable(candidate));

        if (baseDirectory.Length != 0)
        {
            foreach (var name in names)
            {
                var candidate = Combine(baseDirectory, name, platform);
                if (Usable(candidate)) return candidate;
            }
        }

        if (platform != EncoderPlatform.Linux || string.IsNullOrEmpty(searchPath)) return null;
        // Names form the outer loop, so an earlier name in any search directory beats a later name
        // in an earlier directory. Empty and relative entries are skipped.
        var directories = searchPath.Split(':');
        foreach (var name in names)
            foreach (var directory in directories)
            {
                if (!directory.StartsWith('/')) continue;
                var candidate = Combine(directory, name, platform);
                if (Usable(candidate)) return candidate;
            }
        return null;
    }

    /// <summary>
    /// Trailing separators are trimmed before joining, so "/" plus qsvencc gives "/qsvencc".
    /// Windows trims both slash kinds and joins with a backslash.
    /// </summary>
    private static string Combine(string directory, string name, EncoderPlatform platform) =>
        directory.Length == 0
            ? name
            : platform == EncoderPlatform.Windows
                ? directory.TrimEnd('\\', '/') + "\\" + name
                : directory.TrimEnd('/') + "/" + name;
}
