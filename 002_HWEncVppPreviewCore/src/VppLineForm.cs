/*
 * Computes and applies autocompletion for a filter command line whose option names begin with
 * "--vpp-". GetContext uses FilterLineSyntax.ReadLine to find the option token and its parameter
 * segments around the caret, then classifies the caret as being on the option name, a parameter
 * name or a value. GetItems turns that context into filtered candidates from the HelpSchema. Apply
 * splices a chosen item into the text and may return a follow-up context so completion can
 * continue. ValueAt locates the value span under the caret, and Apply uses it to move the caret
 * past an existing value.
 */
using System.Globalization;

namespace HWEncVppPreview.Core;

public static class FilterCompletion
{
    /// <summary>
    /// Returns null when the caret is on no recognised line, or sits before the option token. Null
    /// is also returned when the typed text can't lead to a "--vpp-" option, or names an unknown
    /// parameter. Every returned context records the schema and the exact source text, so Apply can
    /// reject it if the text has since changed.
    /// </summary>
    public static CompletionContext? GetContext(string text, int caret, HelpSchema schema)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(schema);

        var line = FilterLineSyntax.ReadLine(text, caret, schema);
        if (line is null)
            return null;

        if (caret <= line.OptionEnd)
        {
            if (caret < line.OptionStart)
                return null;

            var nameTyped = text[line.OptionStart..caret];
            // An empty name, a partial prefix such as "--v", or a full "--vpp-res" is accepted.
            // Anything else, such as "-x", gives no completion.
            if (nameTyped.Length > 0 &&
                !"--vpp-".StartsWith(nameTyped, StringComparison.OrdinalIgnoreCase) &&
                !nameTyped.StartsWith("--vpp-", StringComparison.OrdinalIgnoreCase))
                return null;

            // The replace range covers the whole option token, not just the part before the caret,
            // so completing in the middle of a name overwrites its tail.
            return Context(CompletionKind.Option, line.OptionStart, line.OptionEnd, nameTyped);
        }

        if (line.Option is null)
            return null;

        // Segment ends are inclusive, so a caret sitting right at a boundary matches the first of
        // two touching segments.
        var segment = line.Segments.FirstOrDefault(part => caret >= part.Start && caret <= part.End);
        if (segment is null)
            return null;

        var start = FilterLineSyntax.SkipSpace(text, segment.Start, segment.End);
        var end = FilterLineSyntax.TrimSpace(text, start, segment.End);
        var clampedCaret = Math.Clamp(caret, start, end);

        // The caret is on the value side of key=value. The key is matched case-insensitively, and
        // an unknown key yields null.
        if (segment.EqualsIndex >= 0 && clampedCaret > segment.EqualsIndex)
        {
            var key = text[start..FilterLineSyntax.TrimSpace(text, start, segment.EqualsIndex)];
            var parameter = line.Option.Parameters.FirstOrDefault(value => value.Name.Equals(key, StringComparison.OrdinalIgnoreCase));
            if (parameter is null)
                return null;

            var valueStart = FilterLineSyntax.SkipSpace(text, segment.EqualsIndex + 1, end);
            return ValueContext(text, clampedCaret, valueStart, end, (a, b, prefix) => Context(CompletionKind.ParameterValue, a, b, prefix, parameter));
        }

        // A bare first segment is treated as the option's own short value when the option declares
        // a Type, instead of as a parameter name.
        if (segment.EqualsIndex < 0 && ReferenceEquals(segment, line.Segments[0]) && line.Option.Type is not null)
            return ValueContext(text, clampedCaret, start, end, (a, b, prefix) => Context(CompletionKind.ParameterValue, a, b, prefix, line.Option));

        var nameEnd = segment.EqualsIndex >= 0 ? FilterLineSyntax.TrimSpace(text, start, segment.EqualsIndex) : end;
        var nameTypedPart = text[start..Math.Clamp(clampedCaret, start, nameEnd)];
        // Characters outside letters, digits, '_' and '-' stop completion, so a caret inside a
        // bare value offers no names.
        if (nameTypedPart.Any(character => !char.IsAsciiLetterOrDigit(character) && character != '_' && character != '-'))
            return null;

        // Names already assigned in other segments are collected so GetItems can hide them. The
        // segment being edited is excluded so its own name stays offered.
        var existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var part in line.Segments)
            if (!ReferenceEquals(part, segment) && part.EqualsIndex >= 0)
            {
                var nameStart = FilterLineSyntax.SkipSpace(text, part.Start, part.EqualsIndex);
                existing.Add(text[nameStart..FilterLineSyntax.TrimSpace(text, nameStart, part.EqualsIndex)]);
            }

        return Context(CompletionKind.ParameterName, start, nameEnd, nameTypedPart) with { UsedParameters = existing };

        CompletionContext Context(CompletionKind kind, int rangeStart, int rangeEnd, string prefix, HelpValueSchema? parameter = null) =>
            new(kind, rangeStart, rangeEnd - rangeStart, prefix, line!.Option, parameter) { Schema = schema, Source = text };
    }

    /// <summary>
    /// Builds candidates for a context, then keeps only those whose text starts with the typed
    /// prefix, ignoring case. Parameter names are sorted ordinally. Values keep their schema order,
    /// with "true" and "false" appended for bool types and duplicates removed. Name-only or
    /// structured parameters give an empty list.
    /// </summary>
    public static IReadOnlyList<CompletionItem> GetItems(CompletionContext context, CompletionOrder order)
    {
        ArgumentNullException.ThrowIfNull(context);

        IEnumerable<CompletionItem> items = context.Kind switch
        {
            CompletionKind.Option => (context.Schema?.Options ?? Array.Empty<HelpOptionSchema>())
                .Select(option => Item(option.Name, option.Category, option.Description)),
            CompletionKind.ParameterName => (context.Option?.Parameters ?? Array.Empty<HelpValueSchema>())
                .Where(parameter => !context.UsedParameters.Contains(parameter.Name))
                .OrderBy(parameter => parameter.Name, StringComparer.Ordinal)
                .Select(parameter => Item(parameter.Name, context.Option!.Category, parameter.Description)),
            CompletionKind.ParameterValue when context.Parameter is { IsNameOnly: false, IsStructured: false } parameter =>
                (HasType(parameter, "bool") ? parameter.Values.Concat(new[] { "true", "false" }) : parameter.Values)
                    .Distinct(StringComparer.Ordinal)
                    .Select(candidate => Item(candidate, context.Option?.Category, parameter.Description, IsDefault(parameter, candidate))),
            _ => Array.Empty<CompletionItem>()
        };

        // Only option lists honour the requested order. Category order uses HelpCategories.Order,
        // with ties broken by name.
        if (context.Kind == CompletionKind.Option)
            items = order == CompletionOrder.Category
                ? items.OrderBy(item => HelpCategories.Order(item.Category)).ThenBy(item => item.Text, StringComparer.Ordinal)
                : items.OrderBy(item => item.Text, StringComparer.Ordinal);

        return Array.AsReadOnly(items.Where(item => item.Text.StartsWith(context.Prefix, StringComparison.OrdinalIgnoreCase)).ToArray());
    }

    /// <summary>
    /// Returns the new text, the caret position and an optional next context. If the context's
    /// range no longer fits the text, or the text differs from the one it was built from, the text
    /// is returned unchanged with no next context.
    /// </summary>
    public static CompletionResult Apply(string text, CompletionContext context, CompletionItem item)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(item);

        if (context.ReplaceStart < 0 || context.ReplaceLength < 0 ||
            context.ReplaceStart > text.Length - context.ReplaceLength ||
            (context.Source is not null && context.Source != text))
            return new CompletionResult(text, Math.Clamp(context.ReplaceStart, 0, text.Length), null);

        var replacement = item.Text;
        var openValue = false;
        var following = FilterLineSyntax.SkipSpace(text, context.ReplaceStart + context.ReplaceLength, text.Length);
        // When an '=' already follows the replaced name, for example when renaming "fo=3" to
        // "foo", no second '=' or default is inserted.
        var existingAssign = context.Kind == CompletionKind.ParameterName && following < text.Length && text[following] == '=';

        if (context.Kind == CompletionKind.Option)
        {
            replacement += " ";
            openValue = true;
        }
        else if (context.Kind == CompletionKind.ParameterName)
        {
            // This lookup matches the name case-sensitively, unlike GetContext. A case-different
            // item therefore gets only "=" appended.
            var parameter = context.Option?.Parameters.FirstOrDefault(value => value.Name == item.Text);
            if (!existingAssign)
                replacement += "=";

            // A parameter with an enumerated value list opens value completion. Otherwise a
            // non-derived default is pre-filled, but only for booleans or defaults that parse as
            // finite numbers.
            if (!existingAssign && parameter is not null && !parameter.IsNameOnly && !parameter.IsStructured)
            {
                var boolean = parameter.Type == "bool";
                if (parameter.Values.Count > 0 && !boolean)
                    openValue = true;
                else if (!parameter.IsDerivedDefault && parameter.DefaultValue is not null && (boolean || IsNumeric(parameter, parameter.DefaultValue)))
                    replacement += parameter.DefaultValue;
            }
        }

        var nextText = text[..context.ReplaceStart] + replacement + text[(context.ReplaceStart + context.ReplaceLength)..];
        var caret = context.ReplaceStart + replacement.Length;
        if (existingAssign && context.Schema is not null)
        {
            // Maps the '=' position into the new text and steps past it. For "--vpp-x fo=3" with
            // "fo" (start 8, length 2) replaced by "foo", following is 10, so valueCaret is
            // 10+3-2+1 = 12, the '3'.
            var valueCaret = following + replacement.Length - context.ReplaceLength + 1;
            var nextContext = GetContext(nextText, valueCaret, context.Schema);
            var value = ValueAt(nextText, valueCaret, context.Schema);
            // The caret lands at the end of the existing value when there is one, otherwise just
            // after the '='.
            caret = value is null ? valueCaret : value.Start + value.Length;
            return new CompletionResult(nextText, caret, nextContext is not null && GetItems(nextContext, CompletionOrder.Alphabetical).Count > 0 ? nextContext : null);
        }

        // The option replacement already ends in a space, so one following space or tab is removed
        // to avoid doubling it. Line breaks are kept.
        if (context.Kind == CompletionKind.Option && caret < nextText.Length && char.IsWhiteSpace(nextText[caret]) && nextText[caret] is not '\r' and not '\n')
            nextText = nextText.Remove(caret, 1);

        var next = openValue && context.Schema is not null ? GetContext(nextText, caret, context.Schema) : null;
        // A value context with no candidates is dropped. Name contexts are kept even when empty.
        if (next?.Kind == CompletionKind.ParameterValue && GetItems(next, CompletionOrder.Alphabetical).Count == 0)
            next = null;
        return new CompletionResult(nextText, caret, next);
    }

    /// <summary>
    /// Returns the trimmed, non-empty value span that contains the caret, with the matching
    /// parameter schema or the option itself for a typed short value. Returns null on the option
    /// token or when no span matches.
    /// </summary>
    public static ValueSpan? ValueAt(string text, int caret, HelpSchema schema)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(schema);
        var line = FilterLineSyntax.ReadLine(text, caret, schema);
        if (line?.Option is null || caret <= line.OptionEnd)
            return null;
        foreach (var segment in line.Segments)
        {
            var start = FilterLineSyntax.SkipSpace(text, segment.Start, segment.End);
            var end = FilterLineSyntax.TrimSpace(text, start, segment.End);
            HelpValueSchema? parameter;
            if (segment.EqualsIndex >= 0)
            {
                var key = text[start..FilterLineSyntax.TrimSpace(text, start, segment.EqualsIndex)];
                parameter = line.Option.Parameters.FirstOrDefault(value => value.Name.Equals(key, StringComparison.OrdinalIgnoreCase));
                start = FilterLineSyntax.SkipSpace(text, segment.EqualsIndex + 1, end);
            }
            else
            {
                parameter = ReferenceEquals(segment, line.Segments[0]) && line.Option.Type is not null ? line.Option : null;
            }
            if (parameter is not null && start < end && caret >= start && caret <= end)
                return new ValueSpan(start, end - start, parameter);
        }
        return null;
    }

    /// <summary>
    /// Strips an opening quote, and a closing quote if present. For "abc" in quotes, start 0 and
    /// end 5 become 1 and 4, so the prefix and replace range exclude the quotes. The caret is
    /// clamped into that range before the prefix is cut.
    /// </summary>
    private static CompletionContext? ValueContext(string text, int caret, int start, int end, Func<int, int, string, CompletionContext?> create)
    {
        if (start < end && text[start] == '"')
        {
            start++;
            if (end > start && text[end - 1] == '"')
                end--;
        }
        return create(start, end, text[start..Math.Clamp(caret, start, end)]);
    }

    /// <summary>
    /// Type may list several alternatives separated by '|', such as "int|float". Structured values
    /// never match any type.
    /// </summary>
    private static bool HasType(HelpValueSchema value, string type) =>
        !value.IsStructured && value.Type?.Split('|').Contains(type, StringComparer.Ordinal) == true;

    /// <summary>
    /// Parsing uses the invariant culture, so "1.5" is numeric whatever the current locale.
    /// Infinities and NaN are rejected.
    /// </summary>
    private static bool IsNumeric(HelpValueSchema value, string text) =>
        (HasType(value, "int") || HasType(value, "float")) &&
        double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) &&
        double.IsFinite(number);

    /// <summary>
    /// Only the first line of a multi-line description is shown.
    /// </summary>
    private static CompletionItem Item(string text, string? category, string description, bool isDefault = false) =>
        new(text, category, description.Split('\n')[0], isDefault);

    /// <summary>
    /// For bool types, a default written as "off" or "0" marks "false" as default, and "on" or "1"
    /// marks "true".
    /// </summary>
    private static bool IsDefault(HelpValueSchema value, string candidate)
    {
        var defaultValue = value.DefaultValue;
        return defaultValue is not null &&
            (candidate == defaultValue ||
                (HasType(value, "bool") &&
                    ((candidate == "false" && defaultValue is "off" or "0") ||
                     (candidate == "true" && defaultValue is "on" or "1"))));
    }
}

/// <summary>
/// Positional record with seven members. Its generated equality compares Values and Unknown by
/// reference, not by their contents.
/// </summary>
public sealed record FilterLineInfo(
    string? OptionName, HelpOptionSchema? Option, FilterLineForm Form, string? UnavailableReason,
    IReadOnlyDictionary<string, string>? Values, string? ShortValue, IReadOnlyList<string> Unknown);
