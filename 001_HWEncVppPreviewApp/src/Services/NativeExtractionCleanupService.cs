/*
 * Starts a background cleanup of native-library extraction directories only when running as a
 * single-file app, detected by an empty entry-assembly Location.
 */
using HWEncVppPreview.Core;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Threading.Tasks;

namespace HWEncVppPreview.App.Services;

internal static class NativeExtractionCleanupService
{
    [UnconditionalSuppressMessage("SingleFile", "IL3000", Justification = "単一ファイルで空になるLocationを判別にだけ使い、展開先はRuntimeの検索情報から取る。")]
    internal static void Start()
    {
        try
        {
            if (Assembly.GetEntryAssembly() == null || Assembly.GetEntryAssembly()!.Location.Length != 0)
            {
                return;
            }
            // Fire-and-forget, so startup does not wait.
            _ = Task.Run(Clean);
        }
        catch
        {
        }
    }

    private static void Clean()
    {
        try
        {
            var searchDirectories = AppContext.GetData("NATIVE_DLL_SEARCH_DIRECTORIES") as string;
            // The directory comes from the runtime's native search directories; failures here and
            // in Start are swallowed, so cleanup never stops the app.
            NativeExtractionCleanup.Clean(NativeExtractionCleanup.ResolveCurrentDirectory(true, searchDirectories));
        }
        catch
        {
        }
    }
}
