/*
 * Checks three parts of HWEncVppPreview.Core with no encoder running: saving and loading
 * AppSettings, EncoderDiscovery.Find with file existence and execute permission passed in as
 * predicates, and NativeExtractionCleanup choosing, resolving and deleting extraction folders. The
 * deletion test also changes the process HOME variable, which it restores in a finally block. The
 * HomeEnvironment collection keeps this class from running in parallel with the others.
 */
using HWEncVppPreview.Core;
using Xunit;

namespace HWEncVppPreview.Tests;

/// <summary>The cleanup test changes HOME, so this class runs alone.</summary>
[CollectionDefinition(nameof(HomeEnvironment), DisableParallelization = true)]
public class HomeEnvironment;

[Collection(nameof(HomeEnvironment))]
public class SettingsAndDiscoveryTests
{
    [Fact]
    public void SettingsSurviveSaveAndLoad()
    {
        var directory = TestMedia.NewDirectory();
        var path = Path.Combine(directory, "nested", "settings.json");
        var settings = new AppSettings
        {
            EncoderPath = "/opt/enc",
            FilterLines = [new FilterSetting("--vpp-tweak brightness=0.1"), new FilterSetting("--vpp-smooth", false)],
            CurrentSeconds = 12.5,
            Language = "ja",
            WindowWidth = 1600,
        };
        settings.Save(path);
        var loaded = AppSettings.Load(path);
        // FilterLines is swapped in so the record comparison does not hang on the list instance;
        // the lines are then compared item by item.
        Assert.Equal(settings, loaded with { FilterLines = settings.FilterLines });
        Assert.Equal(settings.FilterLines, loaded.FilterLines);
        // Save created the missing nested folder and left only the settings file in it.
        Assert.Equal(["settings.json"], Directory.GetFiles(Path.GetDirectoryName(path)!).Select(Path.GetFileName));

        // Out-of-range numbers and unknown languages are bounded on save.
        new AppSettings { WindowWidth = 500, HdrReferenceWhiteNits = 2000, Language = "JA", CurrentSeconds = -1 }.Save(path);
        loaded = AppSettings.Load(path);
        // 500 is raised to 960, 2000 lowered to 1000 and -1 raised to 0, and "JA" is not taken as
        // "ja", so it falls back to "auto".
        Assert.Equal((960.0, 1000.0, "auto", 0.0), (loaded.WindowWidth, loaded.HdrReferenceWhiteNits, loaded.Language, loaded.CurrentSeconds));

        // Nulls written into the file become empty values; a broken or missing file gives defaults.
        File.WriteAllText(path, """{"EncoderPath":null,"FilterLines":[null,{"Text":null}],"WindowHeight":0}""");
        loaded = AppSettings.Load(path);
        // WindowHeight 0 loads as 900; in FilterLines the null entry is dropped and the null Text
        // becomes an empty line.
        Assert.Equal(("", 900.0), (loaded.EncoderPath, loaded.WindowHeight));
        Assert.Equal([new FilterSetting("")], loaded.FilterLines);
        File.WriteAllText(path, "{ broken");
        Assert.Equal(new AppSettings().WindowWidth, AppSettings.Load(path).WindowWidth);
        Assert.Equal("", AppSettings.Load(Path.Combine(directory, "missing.json")).EncoderPath);
        Directory.Delete(directory, true);
    }

    [Fact]
    public void DiscoveryLooksInTheBaseFolderThenOnLinuxInPath()
    {
        // Adapts the arrays to predicates: the first lists paths that exist, the second paths that
        // are executable.
        string? Find(string baseDirectory, EncoderPlatform platform, string? searchPath, string[] files, string[] executables) =>
            EncoderDiscovery.Find(baseDirectory, platform, searchPath, files.Contains, executables.Contains);

        // Windows: existence is enough, the first listed name wins and the search path is ignored.
        Assert.Equal(@"C:\enc\QSVEncC64.exe", Find(@"C:\enc\", EncoderPlatform.Windows, "/usr/bin",
            [@"C:\enc\NVEncC64.exe", @"C:\enc\QSVEncC64.exe", "/usr/bin/qsvencc"], []));
        Assert.Null(Find(@"C:\enc", EncoderPlatform.Windows, "/usr/bin", ["/usr/bin/qsvencc"], ["/usr/bin/qsvencc"]));

        // Linux: the execute bit is needed; in the search path names outrank folders, and relative
        // folders are skipped.
        string[] files = ["/app/nvencc", "/usr/bin/nvencc", "/opt/enc/qsvencc", "tools/qsvencc"];
        // Trace: /app/nvencc exists but is not executable, and tools is relative and skipped. Both
        // /usr/bin/nvencc and /opt/enc/qsvencc qualify, yet qsvencc is returned although /usr/bin
        // comes first in the path.
        Assert.Equal("/opt/enc/qsvencc", Find("/app", EncoderPlatform.Linux, "tools:/usr/bin/:/opt/enc", files, files[1..]));
        // With nvencc executable in the base folder, it wins before any search-path entry, and the
        // trailing slash is not doubled in the result.
        Assert.Equal("/app/nvencc", Find("/app/", EncoderPlatform.Linux, "/usr/bin", files, files));
        Assert.Null(Find("", EncoderPlatform.Linux, "tools", files, files));
        Assert.Null(Find("/app", EncoderPlatform.Other, "/usr/bin", files, files));
    }

    [Fact]
    public void CleanupSelectsOnlyStaleSiblingFolders()
    {
        var root = Path.Combine(Path.GetTempPath(), ".net", "HWEncVppPreview");
        var current = Path.Combine(root, "current");
        var now = DateTimeOffset.UtcNow;
        var old = now.AddHours(-1);
        NativeExtractionDirectory Entry(string name, DateTimeOffset written, bool link = false) =>
            new(Path.Combine(root, name), written, link);

        // Of six entries only the plain stale sibling is chosen. The same folder with a trailing
        // separator is not listed twice. The current folder, one written five minutes ago, a link
        // and a folder under another application name are all left out.
        Assert.Equal([Path.Combine(root, "stale")], NativeExtractionCleanup.SelectDirectories(current,
        [
            Entry("stale", old), Entry("stale" + Path.DirectorySeparatorChar, old), Entry("current", old),
            Entry("fresh", now.AddMinutes(-5)), Entry("link", old, true),
            new(Path.Combine(Path.GetTempPath(), ".net", "Other", "x"), old, false),
        ], now));
        // A current folder outside the application root selects nothing, even for an hour-old
        // sibling.
        Assert.Empty(NativeExtractionCleanup.SelectDirectories(Path.Combine(Path.GetTempPath(), "x", "current"), [Entry("stale", old)], now));

        // The current folder is the one search directory under an extraction base, or none.
        string[] bases = [Path.Combine(Path.GetTempPath(), ".net")];
        var elsewhere = Path.Combine(Path.GetTempPath(), "lib");
        var search = string.Join(Path.PathSeparator, elsewhere, current);
        Assert.Equal(current, NativeExtractionCleanup.ResolveCurrentDirectory(true, search, bases));
        Assert.Null(NativeExtractionCleanup.ResolveCurrentDirectory(false, search, bases));
        Assert.Null(NativeExtractionCleanup.ResolveCurrentDirectory(true, search + Path.PathSeparator + Path.Combine(root, "other"), bases));
    }

    [Fact]
    public void CleanupDeletesStaleFoldersUnderTheDefaultRoot()
    {
        if (OperatingSystem.IsWindows()) return;
        var home = TestMedia.NewDirectory();
        var root = Path.Combine(home, ".net", "HWEncVppPreview");
        string Folder(string name, bool stale)
        {
            var path = Directory.CreateDirectory(Path.Combine(root, name)).FullName;
            File.WriteAllText(Path.Combine(path, "lib.so"), "");
            // The time is set after the file is written, since adding the file would move the
            // folder's write time to now.
            if (stale) Directory.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddHours(-1));
            return path;
        }
        // The current folder is backdated too, to show it survives even when stale.
        string current = Folder("current", true), stale = Folder("stale", true), fresh = Folder("fresh", false);
        var savedHome = Environment.GetEnvironmentVariable("HOME");
        try
        {
            Environment.SetEnvironmentVariable("HOME", home);
            // A configured extraction base turns cleanup off.
            NativeExtractionCleanup.Clean(current, "/somewhere", null);
            Assert.True(Directory.Exists(stale));
            NativeExtractionCleanup.Clean(current, null, null);
        }
        finally
        {
            Environment.SetEnvironmentVariable("HOME", savedHome);
        }
        // Order is applied because GetDirectories gives no fixed order; stale is gone, while
        // current and fresh remain.
        Assert.Equal([current, fresh], Directory.GetDirectories(root).Order());
        Directory.Delete(home, true);
    }
}
