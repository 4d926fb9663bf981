/*
 * Reads the assembly's informational version once; the first use fails if that attribute is
 * missing.
 */
using System.Reflection;

namespace HWEncVppPreview.App;

internal static class ApplicationVersion
{
    internal static string Value { get; } =
        typeof(ApplicationVersion).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? throw new InvalidOperationException("製品の版情報が設定されていません。");
}
