/*
 * Appends one line of encoder stderr to an error message in parentheses. It prefers the last line
 * containing an error word and falls back to the last non-empty line, with ANSI escape sequences
 * stripped and long text shortened.
 */
using System.Text.RegularExpressions;

namespace HWEncVppPreview.Core;

/// <summary>
/// エンコーダの出力は省略できない処理説明を含む。先頭の描画状態とANSI制御列を取り除き、適度な長さへ丸める。
/// </summary>
internal static class EncoderErrorDetails
{
    private const int MaxDetailLength = 240;
    private static readonly Regex AnsiSequence = new(@"\x1B\[[0-?]*[ -/]*[@-~]");
    private static readonly Regex ErrorWords = new(
        @"\b(?:error|fail(?:ed|ure)?|unavailable|not found)\b|失敗|エラー",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    public static string Append(string message, string standardError)
    {
        string? lastFragment = null;
        string? errorFragment = null;
        using var lines = new StringReader(standardError);
        string? line;
        // 未完了の進捗行は改行なしで残る。最後の非空部分だけでなく、途中のエラー行を失わない。
        while ((line = lines.ReadLine()) != null)
        {
            var text = AnsiSequence.Replace(line, "").Trim();
            // Blank lines and lines beginning with the RGYPREVIEW prefix are never chosen, not
            // even as the fallback.
            if (text.Length == 0 || text.StartsWith("RGYPREVIEW ", StringComparison.Ordinal)) continue;
            lastFragment = text;

            // unavailable、失敗、not found などが実際の原因。
            // 終了コード行は常に最後に出るが例外メッセージではないため、単語で判定する。
            if (!ErrorWords.IsMatch(text) ||
                text.EndsWith(" finished with error!", StringComparison.OrdinalIgnoreCase)) continue;
            errorFragment = text;
        }
        // For stderr lines "open input", "failed to open decoder" and "x finished with error!",
        // the second line is chosen, giving "message (failed to open decoder)".
        var detail = errorFragment ?? lastFragment;
        if (detail == null) return message;
        if (detail.Length > MaxDetailLength)
        {
            // Cuts to 240 characters, or to 239 when the 240th is a high surrogate, so a surrogate
            // pair is never split before the ellipsis.
            var length = char.IsHighSurrogate(detail[239]) ? 239 : MaxDetailLength;
            detail = detail[..length] + "…";
        }
        return $"{message} ({detail})";
    }
}
