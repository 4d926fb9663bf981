/*
 * Reads and rewrites a single-line filter invocation: an option word followed by either one bare
 * value or comma-separated key=value pairs, where the whole argument may sit inside one pair of
 * double quotes. FilterLineSyntax scans the line into the option span, comma-separated segments
 * with their first unquoted '=' and a whole-quote flag. Read classifies that scan against the
 * schema option. SetValue and SetShortValue first call Read and return the text unchanged unless
 * the form fits; otherwise they rescan and splice new text at the scanned positions, keeping
 * everything else as written.
 */
using System.Globalization;

namespace HWEncVppPreview.Core;

/// <summary>Edits one filter invocation while preserving unknown text outside supported positions.</summary>
public static class FilterLineEditor
{
    /// <summary>Reads supported positional argument forms; all other forms remain unavailable.</summary>
    public static FilterLineInfo Read(string text, HelpSchema schema)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(schema);
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var unknown = new List<string>();
        var logical = FilterLineSyntax.ReadLine(text, 0, schema);
        var name = logical is null ? "" : text[logical.OptionStart..logical.OptionEnd];
        var option = logical?.Option;
        // Multi-line text, options missing from the schema and name-only options are rejected
        // before any tokenizing.
        if (text.Contains('\n') || text.Contains('\r') || logical is null || option is null || option.IsNameOnly)
            return Unavailable(CoreText.FormSchemaUnavailable);
        var tokens = FilterLineSyntax.Tokenize(text);
        // Only space and tab split tokens, so "opt a=1, b=2" has three tokens and is rejected; a
        // line starting with '#' gives zero tokens and is rejected too.
        if (tokens.Count is < 1 or > 2) return Unavailable(CoreText.FormMultipleArguments);
        // Typed options take one bare value; the second token already has its quotes removed and
        // doubled quotes collapsed.
        if (option.Type is not null)
            return option.Parameters.Count > 0
                ? Unavailable(CoreText.FormMixedArguments)
                : Line(FilterLineForm.ShortValue, shortValue: tokens.Count == 2 ? tokens[1] : null);
        if (option.Parameters.Count == 0)
            return tokens.Count == 1 ? Line(FilterLineForm.None) : Unavailable(CoreText.FormNoArguments);
        foreach (var part in logical.Segments)
        {
            var start = FilterLineSyntax.SkipSpace(text, part.Start, part.End);
            var end = FilterLineSyntax.TrimSpace(text, start, part.End);
            // An empty sole segment is a bare option; an empty segment elsewhere, such as after a
            // trailing comma, has EqualsIndex -1 and fails the next check.
            if (start == end && logical.Segments.Count == 1) continue;
            if (part.EqualsIndex < start) return Unavailable(CoreText.FormParameterInvalid);
            var key = text[start..FilterLineSyntax.TrimSpace(text, start, part.EqualsIndex)];
            // In whole-quoted form ReadLine has already excluded the outer quotes, so only doubled
            // quotes are collapsed; otherwise tokenizing strips quotes and splits the value at
            // unquoted spaces.
            var argumentTokens = logical.ArgumentQuoted
                ? new[] { text[FilterLineSyntax.SkipSpace(text, part.EqualsIndex + 1, end)..end].Replace("\"\"", "\"") }
                : FilterLineSyntax.Tokenize(text[FilterLineSyntax.SkipSpace(text, part.EqualsIndex + 1, end)..end], false);
            var value = argumentTokens.Count == 0 ? "" : argumentTokens[0];
            // A comma kept inside quotes, or a value with several space-separated tokens, makes
            // the line unavailable.
            if (argumentTokens.Count > 1 || value.Contains(','))
                return Unavailable(CoreText.FormCommaUnavailable);
            // Keys compare case-insensitively, so "A=1,a=2" is a duplicate.
            if (key.Length == 0 || !values.TryAdd(key, value))
                return Unavailable(CoreText.FormDuplicateParameter);
            // Keys missing from the schema stay in values and are also listed separately, rather
            // than rejecting the line.
            if (!option.Parameters.Any(parameter => parameter.Name.Equals(key, StringComparison.OrdinalIgnoreCase)))
                unknown.Add(key);
        }
        return Line(FilterLineForm.Parameters);

        // These local functions capture values and unknown, so an unavailable result can carry the
        // pairs collected before the failure.
        FilterLineInfo Unavailable(string reason) => Line(FilterLineForm.Unavailable, reason);
        FilterLineInfo Line(FilterLineForm form, string? reason = null, string? shortValue = null) =>
            new(name, option, form, reason, new System.Collections.ObjectModel.ReadOnlyDictionary<string, string>(values),
                shortValue, unknown.AsReadOnly());
    }

    /// <summary>Adds replaces or restores one known parameter, preserving its logical line and other text.</summary>
    public static string SetValue(string text, HelpSchema schema, string name, string? value)
    {
        var info = Read(text, schema);
        // Commas and newlines in the value, and names missing from the schema, leave the text
        // untouched.
        if (info.Form != FilterLineForm.Parameters || value?.Contains(',') == true || HasNewline(value) ||
            !info.Option.Parameters.Any(parameter => parameter.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
            return text;
        var logical = FilterLineSyntax.ReadLine(text, 0, schema);
        // Blank segments are dropped, so a bare option has zero parts.
        var parts = logical.Segments.Where(part => FilterLineSyntax.SkipSpace(text, part.Start, part.End) < part.End).ToArray();
        // The key is compared after trimming both sides, matching how Read extracts keys.
        var index = Array.FindIndex(parts, part => part.EqualsIndex >= 0 &&
            text[FilterLineSyntax.SkipSpace(text, part.Start, part.EqualsIndex)..FilterLineSyntax.TrimSpace(text, part.Start, part.EqualsIndex)]
                .Equals(name, StringComparison.OrdinalIgnoreCase));
        if (index >= 0)
        {
            var part = parts[index];
            if (value is null)
            {
                // Removing the only pair cuts the text at the option end, dropping any trailing
                // spaces and quotes.
                if (parts.Length == 1) return text[..logical.OptionEnd];
                // The first pair is removed from its first non-space character through the
                // following comma; later pairs take the preceding comma. For "opt a=1,b=2",
                // removing b gives "opt a=1" and removing a gives "opt b=2".
                var start = index == 0 ? FilterLineSyntax.SkipSpace(text, part.Start, part.End) : part.Start - 1;
                var end = index == 0 ? part.End + 1 : part.End;
                return text[..start] + text[end..];
            }
            // Spaces around the old value stay in place; only the trimmed value span is replaced.
            var valueStart = FilterLineSyntax.SkipSpace(text, part.EqualsIndex + 1, part.End);
            var valueEnd = FilterLineSyntax.TrimSpace(text, valueStart, part.End);
            return text[..valueStart] +
                (logical.ArgumentQuoted ? value.Replace("\"", "\"\"") : Quote(value)) + text[valueEnd..];
        }
        if (value is null) return text;
        // For a whole-quoted argument the last segment ends before the closing quote, so the new
        // pair lands inside the quotes; with no pairs the separator is a space, or nothing inside
        // empty quotes.
        var insertAt = FilterLineSyntax.TrimSpace(text, logical.OptionEnd, logical.Segments[^1].End);
        return text[..insertAt] + (parts.Length == 0 ? (logical.ArgumentQuoted ? "" : " ") : ",") +
            name + "=" + (logical.ArgumentQuoted ? value.Replace("\"", "\"\"") : Quote(value)) + text[insertAt..];
    }

    /// <summary>Replaces a lone unknown short value without changing quotes already on the line.</summary>
    public static string SetShortValue(string text, HelpSchema schema, string? value)
    {
        // A null value truncates everything after the option name.
        if (Read(text, schema).Form != FilterLineForm.ShortValue || HasNewline(value)) return text;
        var logical = FilterLineSyntax.ReadLine(text, 0, schema);
        if (value is null) return text[..logical.OptionEnd];
        var valueStart = FilterLineSyntax.SkipSpace(text, logical.OptionEnd, text.Length);
        var valueEnd = FilterLineSyntax.TrimSpace(text, valueStart, text.Length);
        // With no existing value a space and the value are appended; otherwise the trimmed old
        // value is replaced.
        return valueStart == text.Length
            ? text[..logical.OptionEnd] + " " + Quote(value)
            : text[..valueStart] + Quote(value) + text[valueEnd..];
    }

    /// <summary>A stable, side-effect-free rendering of displayed values for tests and diagnostics.</summary>
    public static string Summary(FilterLineInfo info) => info.Form == FilterLineForm.ShortValue
        ? info.ShortValue ?? "" : string.Join(", ", info.Values.Select(pair => pair.Key + "=" + pair.Value));

    /// <summary>Preserves integer notation and retains all decimal places of floating schema values.</summary>
    public static string FormatNumber(double value, HelpValueSchema parameter)
    {
        if (!double.IsFinite(value)) throw new ArgumentOutOfRangeException(nameof(value));
        // Pipe-separated types containing "int" get 0 decimals; otherwise the most decimals among
        // default, minimum and maximum text is used, e.g. "0.25", "0" and "1.5" give 2, so 0.3
        // formats as "0.30".
        var decimals = parameter.Type?.Split('|').Contains("int", StringComparer.Ordinal) == true
            ? 0 : new[] { parameter.DefaultValue, parameter.Range?.Minimum, parameter.Range?.Maximum }
                .Select(DecimalPlaces).Max();
        // Invariant culture keeps '.' as the separator whatever the current culture.
        return value.ToString("F" + decimals.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Counts digits after the dot minus the exponent: "1.25e-3" gives 5, "1.5e2" gives -1, clamped
    /// to 0; the long cast keeps extreme exponents from overflowing.
    /// </summary>
    private static int DecimalPlaces(string? text)
    {
        if (text is null) return 0;
        var exponent = text.IndexOfAny(['e', 'E']);
        var mantissa = exponent < 0 ? text : text[..exponent];
        var scale = exponent >= 0 && int.TryParse(text[(exponent + 1)..], NumberStyles.AllowLeadingSign,
            CultureInfo.InvariantCulture, out var parsed) ? parsed : 0;
        var dot = mantissa.IndexOf('.');
        return (int)Math.Clamp((long)(dot < 0 ? 0 : mantissa.Length - dot - 1) - scale, 0L, 324L);
    }
    /// <summary>
    /// Null counts as having no newline, because the lifted comparison with null is false.
    /// </summary>
    private static bool HasNewline(string? value) => value?.IndexOfAny(['\r', '\n']) >= 0;
    /// <summary>
    /// Empty values, values with whitespace and values with quotes are wrapped, doubling inner
    /// quotes: a"b becomes "a""b".
    /// </summary>
    private static string Quote(string value) => value.Length == 0 || value.Any(character => char.IsWhiteSpace(character) || character == '"')
        ? "\"" + value.Replace("\"", "\"\"") + "\"" : value;
}

/// <summary>Token and logical-line scanning without changing unsupported surface syntax.</summary>
internal static class FilterLineSyntax
{
    /// <summary>
    /// Absolute indices into the text; End is exclusive and EqualsIndex is the first unquoted '='
    /// or -1.
    /// </summary>
    internal sealed record Segment(int Start, int End, int EqualsIndex);
    /// <summary>
    /// Start and End bound the line without its CR or LF; ArgumentQuoted means the whole argument
    /// is one quoted string.
    /// </summary>
    internal sealed record Line(int Start, int End, int OptionStart, int OptionEnd, HelpOptionSchema? Option,
        IReadOnlyList<Segment> Segments, bool ArgumentQuoted = false);

    internal static Line ReadLine(string text, int caret, HelpSchema schema)
    {
        // An out-of-range caret returns null despite the non-nullable return type.
        if (caret < 0 || caret > text.Length) return null!;
        var start = caret == 0 ? 0 : text.LastIndexOf('\n', caret - 1) + 1;
        var end = text.IndexOf('\n', caret);
        if (end < 0) end = text.Length;
        if (end > start && text[end - 1] == '\r') end--;
        if (caret > end) return null!;
        var optionStart = SkipSpace(text, start, end);
        var optionEnd = optionStart;
        while (optionEnd < end && !char.IsWhiteSpace(text[optionEnd])) optionEnd++;
        // On a blank line the option span collapses to the caret and there are no segments.
        if (optionStart == end)
            return new Line(start, end, caret, caret, null, Array.Empty<Segment>());
        var option = schema.Lookup(text[optionStart..optionEnd].ToLowerInvariant());
        var parts = new List<Segment>();
        var argumentStart = SkipSpace(text, optionEnd, end);
        var argumentEnd = TrimSpace(text, argumentStart, end);
        var quoted = WholeQuoted(text, argumentStart, argumentEnd);
        // Unquoted scanning starts at the option end, so the first segment includes leading
        // spaces; quoted scanning excludes both outer quotes.
        var segmentEnd = quoted ? argumentEnd - 1 : end;
        var partStart = quoted ? argumentStart + 1 : optionEnd;
        var equalsIndex = -1;
        var inQuote = false;
        for (var index = partStart; index < segmentEnd; index++)
        {
            if (text[index] == '"')
            {
                // A doubled quote inside quotes is an escape and is skipped; '=' and ',' count
                // only outside quotes.
                if (inQuote && index + 1 < segmentEnd && text[index + 1] == '"') index++;
                else inQuote = !inQuote;
            }
            if (!inQuote)
            {
                if (text[index] == '=' && equalsIndex < 0) equalsIndex = index;
                if (text[index] == ',')
                {
                    parts.Add(new Segment(partStart, index, equalsIndex));
                    partStart = index + 1;
                    equalsIndex = -1;
                }
            }
        }
        // The last segment is always added, so a non-blank line has at least one segment.
        parts.Add(new Segment(partStart, segmentEnd, equalsIndex));
        return new Line(start, end, optionStart, optionEnd, option, parts, quoted);
    }

    private static bool WholeQuoted(string text, int start, int end)
    {
        // True only when the first unescaped closing quote is the final character, so "a" "b" is
        // not whole-quoted.
        if (end - start < 2 || text[start] != '"' || text[end - 1] != '"') return false;
        for (var index = start + 1; index < end; index++)
        {
            if (text[index] != '"') continue;
            if (index + 1 < end && text[index + 1] == '"') index++;
            else return index == end - 1;
        }
        return false;
    }

    internal static int SkipSpace(string text, int start, int end)
    {
        while (start < end && char.IsWhiteSpace(text[start])) start++;
        return start;
    }
    internal static int TrimSpace(string text, int start, int end)
    {
        while (end > start && char.IsWhiteSpace(text[end - 1])) end--;
        return end;
    }

    internal static IReadOnlyList<string> Tokenize(string line, bool allowComment = true)
    {
        var tokens = new List<string>();
        if (allowComment && line.TrimStart().StartsWith('#')) return tokens;
        var current = new System.Text.StringBuilder();
        var inQuote = false;
        var inToken = false;
        for (var index = 0; index < line.Length; index++)
        {
            var character = line[index];
            if (character == '"')
            {
                // A quote starts a token even with no content, so "" yields one empty token.
                inToken = true;
                if (inQuote && index + 1 < line.Length && line[index + 1] == '"')
                { current.Append('"'); index++; }
                else inQuote = !inQuote;
            }
            else if (!inQuote && (character == '\t' || character == ' '))
            {
                if (!inToken) continue;
                tokens.Add(current.ToString()); current.Clear(); inToken = false;
            }
            else
            {
                current.Append(character);
                inToken = true;
            }
        }
        if (inToken) tokens.Add(current.ToString());
        return tokens;
    }
}
