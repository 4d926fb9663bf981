using System.Reflection;

namespace HWEncVppPreview.Tests;

/// <summary>
/// The encoder stand-in (stubs/EncoderStandIn), built before the tests through the test project's
/// reference: Executable is the full path of its Linux executable, for tests that run the real
/// preview server or the encoder's help.
/// </summary>
internal static class StandIn
{
    internal static string Executable { get; } = Find();

    private static string Find()
    {
        var path = typeof(StandIn).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .Single(attribute => attribute.Key == "StandInExecutable").Value!;
        return File.Exists(path) ? path : throw new FileNotFoundException("The encoder stand-in is not built.", path);
    }
}
