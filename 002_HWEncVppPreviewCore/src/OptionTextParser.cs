/*
 * Flattens option lines into one argv array in order: each enabled line is split by
 * FilterLineSyntax.Tokenize, and disabled lines add nothing.
 */
namespace HWEncVppPreview.Core;

public sealed record OptionLine(string Text, bool Enabled = true);

/// <summary>
/// GUIのフィルタ編集テキストをCLIのargv列に変換する。引用・エスケープの規則は
/// <see cref="FilterLineSyntax"/>に依存し、自前で数え上げない。
/// </summary>
public static class OptionTextParser
{
    public static string[] Parse(IEnumerable<OptionLine> lines)
    {
        var tokens = new List<string>();
        foreach (var line in lines)
        {
            if (line.Enabled)
                tokens.AddRange(TokenizeLine(line.Text));
        }
        return tokens.ToArray();
    }

    /// <summary>
    /// Splits on LF and trims trailing CR so CRLF text works too; every line counts as enabled.
    /// </summary>
    public static string[] ParseText(string text) =>
        Parse(text.Split('\n').Select(l => new OptionLine(l.TrimEnd('\r'))));

    /// <summary>1行を引用・エスケープ規則に従って分割する。</summary>
    public static IReadOnlyList<string> TokenizeLine(string line) =>
        FilterLineSyntax.Tokenize(line, true);
}
