/*
 * Deletes stale sibling directories left by single-file extraction, keeping the one the current
 * process uses. ResolveCurrentDirectory picks the current directory out of the native search path.
 * Clean then requires that directory to lie under the default extraction root, inside a folder
 * named HWEncVppPreview. It enumerates that folder and deletes each subdirectory SelectDirectories
 * accepts. Nothing is deleted when DOTNET_BUNDLE_EXTRACT_BASE_DIR is set, and exceptions are
 * swallowed.
 */
namespace HWEncVppPreview.Core;

/// <summary>
/// 単一ファイル発行でネイティブライブラリが展開される既定位置の候補ディレクトリ。
/// 既定位置はDOTNET_BUNDLE_EXTRACT_BASE_DIRが未設定のとき、Windowsでは一時フォルダー、
/// それ以外ではユーザープロファイル配下の.netとする。
/// </summary>
internal sealed record NativeExtractionDirectory(
    string Path, DateTimeOffset LastWriteUtc, bool IsReparsePoint);

internal static class NativeExtractionCleanup
{
    /// <summary>
    /// Minimum age since last write before a directory may be deleted; an age of exactly ten
    /// minutes still counts as too recent.
    /// </summary>
    private static readonly TimeSpan GracePeriod = TimeSpan.FromMinutes(10);
    private const string ApplicationDirectoryName = "HWEncVppPreview";
    private static readonly StringComparer PathComparer =
        OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
    private static readonly StringComparison PathComparison =
        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    /// <summary>
    /// Returns null unless exactly one distinct search directory is an absolute path under a base
    /// and has a parent named HWEncVppPreview. With base /home/u/.net,
    /// /home/u/.net/HWEncVppPreview/abc qualifies but /home/u/.net/Other/abc does not.
    /// </summary>
    internal static string? ResolveCurrentDirectory(
        bool isSingleFile,
        string? nativeSearchDirectories,
        IReadOnlyList<string>? extractionBases = null)
    {
        if (!isSingleFile)
            return null;

        var bases = extractionBases ?? ExtractionBases();
        var candidates = (nativeSearchDirectories ?? "")
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Select(NormalizeDirectory)
            .Where(path => path is not null && IsUnderBase(path, bases)
                && CacheParent(path!) is not null)
            .Cast<string>()
            .Distinct(PathComparer)
            .Take(2)
            .ToArray();

        // Two candidates are enough to detect ambiguity, and the resulting null makes Clean return
        // without deleting anything.
        return candidates.Length == 1 ? candidates[0] : null;
    }

    internal static IReadOnlyList<string> ExtractionBases()
    {
        var defaultBase = NormalizeDirectory(DefaultExtractionRoot());
        return defaultBase is null ? Array.Empty<string>() : [defaultBase];
    }

    /// <summary>
    /// Keeps only siblings of the current directory inside the HWEncVppPreview folder that are not
    /// the current directory, not reparse points, not duplicates and older than GracePeriod. An
    /// unusable current directory yields an empty list.
    /// </summary>
    internal static IReadOnlyList<string> SelectDirectories(
        string? currentDirectory,
        IEnumerable<NativeExtractionDirectory> candidates,
        DateTimeOffset now)
    {
        var current = NormalizeDirectory(currentDirectory);
        var parent = CacheParent(current);
        if (parent is null)
            return Array.Empty<string>();

        var selected = new List<string>();
        foreach (var candidate in candidates)
        {
            var path = NormalizeDirectory(candidate.Path);
            // With now at 12:00, a directory written at 11:50 is skipped and one written at 11:49
            // is selected.
            if (path is null || candidate.IsReparsePoint || PathComparer.Equals(path, current)
                || !PathComparer.Equals(Path.GetDirectoryName(path), parent)
                || now - candidate.LastWriteUtc <= GracePeriod
                || selected.Contains(path, PathComparer))
            {
                continue;
            }
            selected.Add(path);
        }
        return selected;
    }

    internal static void Clean(string? currentDirectory, TimeProvider? timeProvider = null) =>
        Clean(
            currentDirectory,
            Environment.GetEnvironmentVariable("DOTNET_BUNDLE_EXTRACT_BASE_DIR"),
            timeProvider);

    // テストはDOTNET_BUNDLE_EXTRACT_BASE_DIRの差し替えではなく、解決済み値を
    // 明示的に渡していずれの局面でも副作用を確認する。
    internal static void Clean(
        string? currentDirectory,
        string? configuredBase,
        TimeProvider? timeProvider)
    {
        // 利用者が展開先を明示設定している場合は削除しない。
        if (!string.IsNullOrEmpty(configuredBase))
            return;
        try
        {
            var current = NormalizeDirectory(currentDirectory);
            // A current directory outside the default root stops cleanup before any enumeration.
            if (!IsUnderBase(current, ExtractionBases()))
                return;
            var parent = CacheParent(current);
            if (parent is null || !Directory.Exists(current))
                return;

            var now = (timeProvider ?? TimeProvider.System).GetUtcNow();
            foreach (var path in Directory.EnumerateDirectories(parent))
            {
                try
                {
                    // 再解析ポイントや猶予期間内のディレクトリは削除しない。
                    var candidate = ReadDirectory(path);
                    // The current directory is also enumerated and is dropped here by equality. A
                    // non-directory entry makes ReadDirectory throw and is skipped by the catch.
                    if (SelectDirectories(current, [candidate], now).Count == 0)
                        continue;

                    Directory.Delete(path, true);
                }
                catch
                {
                    // 利用中の配下や消失・権限エラーでGUI終了コードを失わない。
                }
            }
        }
        catch
        {
            // 現在位置や猶予時刻の取得失敗で終了処理を中断しない。
        }
    }

    private static string? NormalizeDirectory(string? path)
    {
        try
        {
            if (string.IsNullOrEmpty(path) || !Path.IsPathFullyQualified(path))
                return null;
            // Null, empty, relative or invalid paths give null. Otherwise .. segments are resolved
            // and a trailing separator is dropped, so /a/HWEncVppPreview/x/ and
            // /a/HWEncVppPreview/x compare equal.
            return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        }
        catch
        {
            return null;
        }
    }

    internal static string DefaultExtractionRoot() =>
        Path.Combine(
            OperatingSystem.IsWindows()
                ? Path.GetTempPath()
                : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".net");

    /// <summary>
    /// Requiring a separator after the base keeps /home/u/.netx from counting as under
    /// /home/u/.net.
    /// </summary>
    private static bool IsUnderBase(string? path, IReadOnlyList<string> bases)
    {
        if (path is null)
            return false;
        foreach (var @base in bases)
        {
            if (!PathComparer.Equals(path, @base)
                && !path.StartsWith(@base + Path.DirectorySeparatorChar, PathComparison))
            {
                continue;
            }
            return true;
        }
        return false;
    }

    /// <summary>
    /// The folder name is matched case-sensitively on every platform, unlike PathComparer.
    /// </summary>
    private static string? CacheParent(string? directory)
    {
        if (directory is null)
            return null;
        var parent = Path.GetDirectoryName(directory);
        return parent is not null
            && string.Equals(Path.GetFileName(parent), ApplicationDirectoryName, StringComparison.Ordinal)
            ? parent : null;
    }

    /// <summary>
    /// The UTC time gives a zero offset, which compares directly with the UTC now used by
    /// SelectDirectories.
    /// </summary>
    private static NativeExtractionDirectory ReadDirectory(string path)
    {
        var attributes = File.GetAttributes(path);
        if ((attributes & FileAttributes.Directory) == 0)
            throw new IOException("候補がディレクトリではありません。");
        return new NativeExtractionDirectory(
            path,
            new DateTimeOffset(Directory.GetLastWriteTimeUtc(path)),
            (attributes & FileAttributes.ReparsePoint) != 0);
    }
}
