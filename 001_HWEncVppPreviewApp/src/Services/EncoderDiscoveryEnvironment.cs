/*
 * Calls EncoderDiscovery.Find with the real environment: the application directory, the detected
 * platform, PATH only on Linux, and file-existence and execute-bit checks.
 */
using HWEncVppPreview.Core;
using System;
using System.IO;

namespace HWEncVppPreview.App.Services;

internal static class EncoderDiscoveryEnvironment
{
    internal static string? Find()
    {
        var platform = OperatingSystem.IsWindows()
            ? EncoderPlatform.Windows
            : OperatingSystem.IsLinux() ? EncoderPlatform.Linux : EncoderPlatform.Other;
        return EncoderDiscovery.Find(AppContext.BaseDirectory, platform,
            platform == EncoderPlatform.Linux ? Environment.GetEnvironmentVariable("PATH") : null,
            File.Exists, HasExecutePermission);
    }

    private static bool HasExecutePermission(string path)
    {
        if (!OperatingSystem.IsLinux())
        {
            // Outside Linux no file is reported as executable.
            return false;
        }
        try
        {
            // Any one of the user, group or other execute bits counts; I/O and access errors count
            // as not executable.
            return (File.GetUnixFileMode(path) & (UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute)) != 0;
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }
}
