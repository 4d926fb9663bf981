/*
 * Holds the process-wide UI language preference ("ja", "en" or "auto") and the concrete language
 * it resolves to, both guarded by one lock. Set updates both values and raises Changed only when
 * either value actually changed. "auto" follows the UI culture at the moment it is resolved.
 */
using System.Globalization;

namespace HWEncVppPreview.Core;

/// <summary>UI 言語の設定値と解決状態。</summary>
public static class UiLanguage
{
    private static readonly object Sync = new();
    private static string _preference = "auto";
    /// <summary>
    /// Resolved once at type initialization, so later changes to the UI culture only take effect on
    /// the next Set call.
    /// </summary>
    private static string _current = Resolve("auto");

    public static string Preference { get { lock (Sync) return _preference; } }
    public static string Current { get { lock (Sync) return _current; } }
    public static event Action? Changed;

    public static string Normalize(string? language) =>
        language is "ja" or "en" ? language! : "auto";

    public static string Resolve(string language, CultureInfo? culture = null) => Normalize(language) switch
    {
        "ja" => "ja",
        "en" => "en",
        _ => (culture ?? CultureInfo.CurrentUICulture).TwoLetterISOLanguageName == "ja" ? "ja" : "en",
    };

    public static void Set(string language)
    {
        string normalized = Normalize(language), resolved = Resolve(normalized);
        lock (Sync)
        {
            // Returns without raising the event when nothing changed, for example when Set("auto")
            // is called again under the same culture.
            if (_preference == normalized && _current == resolved) return;
            _preference = normalized;
            _current = resolved;
        }
        // Raised after the lock is released, so handlers never run while Sync is held.
        Changed?.Invoke();
    }
}
