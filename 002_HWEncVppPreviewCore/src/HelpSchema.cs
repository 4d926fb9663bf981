/*
 * Turns a command-line help listing into a schema for every option whose name starts with
 * "--vpp-". The constructor gets option names and each option's text block from HelpIndex, and
 * reads a category for each option from the "VPP Options:" section. Each option first gets a
 * fallback that holds only its name and the parameter names found in its block. Only options with
 * a recognised category are then parsed in full: their declaration, description, default, range,
 * value list, per-parameter "when:" condition and "main:" parameters. Malformed details usually
 * make a part fall back to the plainer schema instead of failing the whole parse.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace HWEncVppPreview.Core;

public sealed class HelpSchema
{
    /// <summary>
    /// Option header: exactly three spaces, then the name, then end of line or a space. For "
    /// --vpp-x &lt;int&gt; text", name is "--vpp-x" and tail is " &lt;int&gt; text".
    /// </summary>
    private static readonly Regex Option = new Regex("^   (?<name>--vpp-[a-z0-9-]+)(?=$| )(?<tail>.*)$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Category header: two spaces, a bracketed lowercase id, a space, then some non-space text.
    /// </summary>
    private static readonly Regex Category = new Regex(@"^  \[(?<id>[a-z]+)\] \S.*$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Only these ids count as categories; any other bracketed header clears the current category.
    /// </summary>
    private static readonly HashSet<string> Categories = new HashSet<string>(StringComparer.Ordinal)
    {
        "deinterlace", "denoise", "edge", "deband", "color", "resize", "framerate", "overlay", "ai", "other"
    };

    /// <summary>
    /// Parameter definition inside a params block, such as "      mode=&lt;string&gt; how to run".
    /// The text after the type is optional.
    /// </summary>
    private static readonly Regex Parameter = new Regex(@"^      (?<name>[a-z0-9_][a-z0-9_-]*)=(?<type>\S+)(?: +(?<text>.*))?$", RegexOptions.CultureInvariant);

    /// <summary>
    /// The first alternative takes a name= at the start of a line indented 1 to 7 spaces. The
    /// second takes later ", name=&lt;" pairs. So "   a=&lt;int&gt;, b=&lt;float&gt;" yields both a
    /// and b.
    /// </summary>
    private static readonly Regex ParameterName = new Regex(@"(?:^ {1,7}(?<name>[a-z0-9_][a-z0-9_-]*)\s*=|, *(?<name>[a-z0-9_][a-z0-9_-]*)\s*=\s*<)", RegexOptions.CultureInvariant);

    /// <summary>
    /// Splits a trailing annotation off a line. "strength (default: 3, range: 0..10)" gives text
    /// "strength", value "3" and range "0..10". The value may not contain commas or parentheses.
    /// </summary>
    private static readonly Regex Annotation = new Regex(@"^(?<text>.*?)(?: +)?\(default: (?<value>[^,()]+)(?:, range: (?<range>[^()]+))?\)$", RegexOptions.CultureInvariant);

    private static readonly Regex SimpleType = new Regex("^<(?<type>[^<>]+)>$", RegexOptions.CultureInvariant);

    /// <summary>
    /// In a simple declaration, any alternative outside this set is a literal that must also appear
    /// in the field's value list.
    /// </summary>
    private static readonly HashSet<string> BasicTypes = new HashSet<string>(StringComparer.Ordinal)
    {
        "int", "float", "bool", "string", "path"
    };

    /// <summary>
    /// Options and OptionNames are snapshots of this dictionary, taken once at the end of the
    /// constructor.
    /// </summary>
    private readonly Dictionary<string, HelpOptionSchema> _options = new Dictionary<string, HelpOptionSchema>(StringComparer.Ordinal);

    public HelpSchema(string helpText)
    {
        ArgumentNullException.ThrowIfNull(helpText);
        var index = new HelpIndex(helpText);
        var categories = ReadCategories(helpText);
        foreach (var name in index.OptionNames.Where(name => name.StartsWith("--vpp-", StringComparison.Ordinal)))
        {
            // The first line of the block is read as the option header, and the rest as its body.
            var lines = index.Lookup(name).Split('\n');
            // The fallback is kept when the option has no category, or when its header line does
            // not match Option.
            var fallback = new HelpOptionSchema
            {
                Name = name,
                Parameters = ReadParameterNames(lines).Select(key => new HelpValueSchema { Name = key }).ToList().AsReadOnly()
            };
            // Options found outside the VPP section, under an unknown bracket, or with a repeated
            // header carry a null category and keep the fallback.
            _options.Add(name, categories.TryGetValue(name, out var category) && category is not null
                ? ReadOption(fallback, category, lines)
                : fallback);
        }

        Options = Array.AsReadOnly(_options.Values.ToArray());
        OptionNames = Array.AsReadOnly(_options.Keys.ToArray());
    }

    public IReadOnlyList<HelpOptionSchema> Options { get; }

    public IReadOnlyList<string> OptionNames { get; }

    /// <summary>
    /// Returns null for a name that was not indexed.
    /// </summary>
    public HelpOptionSchema? Lookup(string optionName) => _options.GetValueOrDefault(optionName);

    /// <summary>
    /// Maps every option header line in the whole text to a category id, or to null.
    /// </summary>
    private static Dictionary<string, string?> ReadCategories(string text)
    {
        var result = new Dictionary<string, string?>(StringComparer.Ordinal);
        var inVpp = false;
        string? category = null;
        foreach (var line in text.Replace("\r\n", "\n").Split('\n'))
        {
            if (line == "VPP Options:")
            {
                inVpp = true;
                category = null;
                continue;
            }

            // Any other unindented line ending in "Options:" closes the VPP section. "VPP
            // Options:" itself never reaches this check because of the continue above.
            if (line.Length > 0 && !char.IsWhiteSpace(line[0]) && line.EndsWith("Options:", StringComparison.Ordinal))
            {
                inVpp = false;
                category = null;
            }

            if (!inVpp)
            {
                // Headers outside the section are stored as null, overwriting any category
                // recorded earlier for the same name.
                if (Option.Match(line) is { Success: true } standalone)
                    result[standalone.Groups["name"].Value] = null;
                continue;
            }

            var group = Category.Match(line);
            // Any line starting with "  [" replaces the category, even a malformed one, so options
            // below it get null until the next valid header.
            if (line.StartsWith("  [", StringComparison.Ordinal))
                category = group.Success && Categories.Contains(group.Groups["id"].Value) ? group.Groups["id"].Value : null;
            if (Option.Match(line) is { Success: true } option)
            {
                var name = option.Groups["name"].Value;
                // A name already recorded, inside or outside the section, is set to null. So an
                // option listed twice never gets a category.
                if (!result.TryAdd(name, category))
                    result[name] = null;
            }
        }

        return result;
    }

    /// <summary>
    /// Yields distinct names lazily in first-seen order. It stops at the next category line or
    /// unindented line.
    /// </summary>
    private static IEnumerable<string> ReadParameterNames(IEnumerable<string> lines)
    {
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var line in lines.Skip(1))
        {
            if (IsMainMetadata(line) || IsWhenMetadata(line))
                continue;
            if (line.StartsWith("  [", StringComparison.Ordinal) || (line.Length > 0 && !char.IsWhiteSpace(line[0])))
                break;
            var indent = line.Length - line.TrimStart(' ').Length;
            // Only lines indented 1 to 7 spaces that begin with name= are used. Detail lines at 8
            // or more spaces are skipped.
            if (indent is < 1 or > 7 || !Regex.IsMatch(line, @"^ {1,7}[a-z0-9_][a-z0-9_-]*\s*=", RegexOptions.CultureInvariant))
                continue;

            foreach (Match match in ParameterName.Matches(line))
                if (names.Add(match.Groups["name"].Value))
                    yield return match.Groups["name"].Value;
        }
    }

    private static bool IsWhenMetadata(string line) => line.TrimStart().StartsWith("when:", StringComparison.Ordinal);

    private static bool IsMainMetadata(string line) => line.TrimStart().StartsWith("main:", StringComparison.Ordinal);

    /// <summary>
    /// Returns the names on the single "main:" line. That line must come before the first "
    /// params" line, with only blank or when: lines between them. Any break in this layout gives an
    /// empty list.
    /// </summary>
    private static IReadOnlyList<string> ReadMainParameters(string[] lines, IReadOnlyList<HelpValueSchema> parameters)
    {
        var mainLine = -1;
        var paramsLine = -1;
        for (var i = 1; i < lines.Length; i++)
        {
            var line = lines[i];
            if (IsWhenMetadata(line))
                continue;
            // main: lines never end the scan, even unindented ones, because IsMainMetadata trims
            // leading space first.
            if (!IsMainMetadata(line) && (line.StartsWith("  [", StringComparison.Ordinal) || (line.Length > 0 && !char.IsWhiteSpace(line[0]))))
                break;
            if (line == "    params" && paramsLine < 0)
                paramsLine = i;
            if (!IsMainMetadata(line))
                continue;
            // A second main: line makes the whole result empty.
            if (mainLine >= 0)
                return Array.Empty<string>();
            mainLine = i;
        }

        if (mainLine < 0 || paramsLine <= mainLine || lines.Skip(mainLine + 1).Take(paramsLine - mainLine - 1).Any(line => !string.IsNullOrWhiteSpace(line) && !IsWhenMetadata(line)))
            return Array.Empty<string>();
        var match = Regex.Match(lines[mainLine], "^    main: (?<names>[a-z0-9_][a-z0-9_-]*(?:, *[a-z0-9_][a-z0-9_-]*)*)$", RegexOptions.CultureInvariant);
        if (!match.Success)
            return Array.Empty<string>();
        var names = match.Groups["names"].Value.Split(',').Select(name => name.Trim()).ToArray();
        // Duplicate names, or names that are not among the option's parameters, reject the list.
        // For "    main: a, b" followed by "    params", both a and b must be defined parameters.
        if (names.Distinct(StringComparer.Ordinal).Count() != names.Length || names.Any(name => !parameters.Any(parameter => parameter.Name == name)))
            return Array.Empty<string>();

        return Array.AsReadOnly(names);
    }

    /// <summary>
    /// Walks the body with one active Field. First that is the option's own field; after "
    /// params" it is the field for the latest parameter definition. Detail lines attach to the
    /// active field.
    /// </summary>
    private static HelpOptionSchema ReadOption(HelpOptionSchema fallback, string category, string[] lines)
    {
        var header = Option.Match(lines[0]);
        if (!header.Success)
            return fallback;
        var tail = header.Groups["tail"].Value.Trim();
        var parameter = string.Empty;
        var description = tail;
        // A tail starting with < or [ holds a declaration up to its first space. "<int> strength"
        // gives declaration "<int>" and description "strength".
        if (tail.StartsWith('<') || tail.StartsWith('['))
        {
            var separator = tail.IndexOf(' ');
            parameter = separator < 0 ? tail : tail[..separator];
            description = separator < 0 ? string.Empty : tail[(separator + 1)..].TrimStart();
        }

        // "[<param..." means the option takes key=value parameters, so its own field gets no
        // declaration. An optional single value such as "[<int>]" is unwrapped to "<int>".
        var takesParameters = parameter.StartsWith("[<param", StringComparison.Ordinal);
        if (!takesParameters && parameter.StartsWith("[<", StringComparison.Ordinal) && parameter.EndsWith(">]", StringComparison.Ordinal))
            parameter = parameter[1..^1];
        // Drops a repetition suffix such as "[,<param2>=...]".
        var repeatStart = parameter.IndexOf("[,<param", StringComparison.Ordinal);
        if (repeatStart >= 0)
            parameter = parameter[..repeatStart];

        var field = new Field(fallback.Name, takesParameters ? string.Empty : parameter, description);
        var fields = new Dictionary<string, Field>(StringComparer.Ordinal);
        var duplicate = new HashSet<string>(StringComparer.Ordinal);
        // While active is null, detail lines are ignored until the next parameter definition.
        Field? active = field;
        var inParams = false;
        foreach (var line in lines.Skip(1))
        {
            if (IsMainMetadata(line))
                continue;
            if (IsWhenMetadata(line))
            {
                // when: lines count only inside params. A second when: on the same field spoils
                // that field's condition.
                if (inParams && active is not null)
                {
                    if (active.ConditionLine is not null)
                        active.InvalidCondition = true;
                    active.ConditionLine = line;
                    active.ConditionIndent = line.Length - line.TrimStart(' ').Length;
                }
                continue;
            }
            if (line.StartsWith("  [", StringComparison.Ordinal))
                break;
            if (line.Length > 0 && !char.IsWhiteSpace(line[0]))
                break;
            if (string.IsNullOrWhiteSpace(line))
                continue;
            // Before any definition follows, active is null, so stray lines right after "params"
            // are dropped.
            if (line == "    params")
            {
                inParams = true;
                active = null;
                continue;
            }

            var child = Parameter.Match(line);
            var indent = line.Length - line.TrimStart(' ').Length;
            // Inside params, a line indented under 8 spaces starts a new parameter. If it does not
            // match Parameter, it clears active so its details are dropped. Repeated definitions
            // are noted in duplicate and ignored later.
            if (inParams && indent < 8)
            {
                active = null;
                if (child.Success)
                {
                    var name = child.Groups["name"].Value;
                    active = new Field(name, child.Groups["type"].Value, child.Groups["text"].Value);
                    if (!fields.TryAdd(name, active))
                        duplicate.Add(name);
                }
                continue;
            }
            if (active is null)
                continue;

            var detail = line.Trim();
            // A second values: line invalidates the field. So does a when: line placed before
            // values: or continuation lines, but that only spoils the condition.
            if (indent >= 8 && detail.StartsWith("values:", StringComparison.Ordinal))
            {
                if (active.Values is not null)
                    active.Invalid = true;
                if (active.ConditionLine is not null)
                    active.InvalidCondition = true;
                active.ValuesIndent = indent;
                active.Values = detail[7..].Split(',').Select(value => value.Trim()).ToList();
            }
            else if (indent >= 8 || (!inParams && indent == 5))
            {
                if (active.ConditionLine is not null)
                    active.InvalidCondition = true;
                active.Continuation.Add(detail);
            }
            else
            {
                active.Invalid = true;
            }
        }

        // Only names found by ReadParameterNames get details. Duplicated or failing definitions
        // keep the name-only fallback.
        var values = fallback.Parameters.Select(parameter => fields.TryGetValue(parameter.Name, out var value) && !duplicate.Contains(parameter.Name)
            ? ReadValue(value) ?? parameter
            : parameter).ToArray();
        // Conditions are resolved in a second pass against the first pass's results. This lets a
        // condition refer to a parameter defined later.
        values = values.Select(parameter => fields.TryGetValue(parameter.Name, out var value) && !parameter.IsNameOnly
            ? parameter with { Condition = ReadCondition(value, values) }
            : parameter).ToArray();
        var mainParameters = ReadMainParameters(lines, values);
        var optionValue = ReadValue(field);
        // If the option's own field fails, the fallback keeps its parsed parameters and main list
        // but gets no category, type or description.
        return optionValue is null
            ? fallback with { Parameters = Array.AsReadOnly(values), MainParameters = mainParameters }
            : new HelpOptionSchema
            {
                Name = fallback.Name,
                IsNameOnly = false,
                Category = category,
                Description = optionValue.Description,
                Type = optionValue.Type,
                IsStructured = optionValue.IsStructured,
                IsFromTo = optionValue.IsFromTo,
                DefaultValue = optionValue.DefaultValue,
                IsDerivedDefault = optionValue.IsDerivedDefault,
                Range = optionValue.Range,
                Values = optionValue.Values,
                Parameters = Array.AsReadOnly(values),
                MainParameters = mainParameters
            };
    }

    /// <summary>
    /// A condition is used only if there is a single when: line at 8 or more spaces, on the same
    /// indent as any values: line, naming a known parameter. "        when: mode=fast, slow*" is
    /// accepted only if mode lists "fast" and some value starting with "slow".
    /// </summary>
    private static HelpCondition? ReadCondition(Field field, IReadOnlyList<HelpValueSchema> parameters)
    {
        if (field.ConditionLine is null || field.InvalidCondition || field.ConditionIndent < 8 || (field.ValuesIndent is int valuesIndent && field.ConditionIndent != valuesIndent))
            return null;
        var match = Regex.Match(field.ConditionLine, @"^ {8,}when: (?<name>[a-z0-9_][a-z0-9_-]*)(?:(?<operator>!=|=)(?<values>[^\s,=*!=]+\*?(?:, *[^\s,=*!=]+\*?)*))?$", RegexOptions.CultureInvariant);
        if (!match.Success)
            return null;
        var name = match.Groups["name"].Value;
        var referenced = parameters.FirstOrDefault(parameter => parameter.Name == name);
        if (referenced is null)
            return null;
        // With no operator, the condition only requires the named parameter to be present.
        if (!match.Groups["operator"].Success)
            return new HelpCondition(name, HelpConditionKind.Present, Array.Empty<string>());
        var values = match.Groups["values"].Value.Split(',').Select(value => value.Trim()).ToArray();
        if (referenced.IsNameOnly || values.Any(value => !referenced.Values.Any(candidate => value.EndsWith('*') ? candidate.StartsWith(value[..^1], StringComparison.Ordinal) : candidate == value)))
            return null;
        return new HelpCondition(name, match.Groups["operator"].Value == "=" ? HelpConditionKind.Equals : HelpConditionKind.NotEquals, Array.AsReadOnly(values));
    }

    /// <summary>
    /// Returns null on any inconsistency so the caller keeps the fallback.
    /// </summary>
    private static HelpValueSchema? ReadValue(Field field)
    {
        if (field.Invalid)
            return null;
        var text = field.FirstLine.Trim();
        string? defaultValue = null;
        var derived = false;
        HelpValueRange? range = null;
        var annotation = Annotation.Match(text);
        if (annotation.Success)
        {
            defaultValue = annotation.Groups["value"].Value.Trim();
            // "derived" leaves no concrete default and sets IsDerivedDefault instead.
            derived = defaultValue == "derived";
            if (derived)
                defaultValue = null;
            text = annotation.Groups["text"].Value.TrimEnd();
            if (annotation.Groups["range"].Success)
            {
                // Either bound may be empty, but not both. "0.." gives minimum "0" and no maximum.
                // "10..1" fails because minimum exceeds maximum, and "1..2..3" fails on its part
                // count.
                var parts = annotation.Groups["range"].Value.Split("..");
                if (parts.Length != 2 || parts.All(string.IsNullOrWhiteSpace))
                    return null;
                var minimum = NullIfEmpty(parts[0]);
                var maximum = NullIfEmpty(parts[1]);
                if ((minimum is not null && !IsFiniteNumber(minimum)) || (maximum is not null && !IsFiniteNumber(maximum)) || (minimum is not null && maximum is not null && double.Parse(minimum, CultureInfo.InvariantCulture) > double.Parse(maximum, CultureInfo.InvariantCulture)))
                    return null;
                range = new HelpValueRange(minimum, maximum);
            }
        }
        else if (Regex.IsMatch(text, @"[\[(]\s*default\s*:|range:", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
        {
            return null;
        }

        var values = field.Values ?? new List<string>();
        // An empty entry, as in "values: a,,b", rejects the field. Duplicates are removed only
        // after this check.
        if (values.Any(string.IsNullOrWhiteSpace))
            return null;
        values = values.Distinct(StringComparer.Ordinal).ToList();
        string? type = null;
        var structured = false;
        if (field.Declaration.Length > 0)
        {
            // The declaration must be angle-bracket groups joined by literal text with no
            // whitespace, for example "<int>" or "<from>:<to>".
            if (!Regex.IsMatch(field.Declaration, @"^<[^<>\s]+>(?:[^<>\s]*<[^<>\s]+>)*[^<>\s]*$", RegexOptions.CultureInvariant))
                return null;
            var simple = SimpleType.Match(field.Declaration);
            var parsed = simple.Success ? simple.Groups["type"].Value : field.Declaration;
            var parts = parsed.Split('|');
            // "<int|auto>" is not structured: it splits into int and auto. "<mode>" and "<a>:<b>"
            // are structured, so their alternatives are not checked further.
            structured = !simple.Success || !parts.Any(BasicTypes.Contains);
            if (!structured && parts.Any(part => part.Length == 0 || !Regex.IsMatch(part, "^[a-z0-9_-]+$", RegexOptions.CultureInvariant)))
                return null;
            type = parsed;
            if (!structured)
            {
                // int, float and bool, and string with a values list, need a default annotation.
                if ((parts.Any(part => part is "int" or "float" or "bool") || parts.Contains("string") && values.Count > 0)
                    && !annotation.Success)
                    return null;
                // Literal alternatives must be listed values, so "<int|auto>" needs "auto" in
                // values:.
                if (parts.Where(part => !BasicTypes.Contains(part)).Any(part => !values.Contains(part, StringComparer.Ordinal)))
                    return null;
                // The default must be a listed value or parse as one of the basic alternatives.
                // bool accepts six spellings, string only works with no values list, and path
                // accepts anything.
                if (defaultValue is not null && (!values.Contains(defaultValue, StringComparer.Ordinal) && !parts.Any(part => part switch
                {
                    "int" => long.TryParse(defaultValue, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out _),
                    "float" => IsFiniteNumber(defaultValue),
                    "bool" => defaultValue is "true" or "false" or "on" or "off" or "0" or "1",
                    "string" => values.Count == 0,
                    "path" => true,
                    _ => false
                })))
                    return null;
            }
        }

        // The description is the annotation-free first line joined with continuation lines by
        // newlines, with empty text dropped.
        return new HelpValueSchema
        {
            Name = field.Name,
            IsNameOnly = false,
            Description = string.Join("\n", (new[] { text }).Concat(field.Continuation).Where(line => line.Length > 0)),
            Type = type,
            IsStructured = structured,
            IsFromTo = field.Declaration == "<from>:<to>",
            DefaultValue = defaultValue,
            IsDerivedDefault = derived,
            Range = range,
            Values = Array.AsReadOnly(values.ToArray())
        };
    }

    private static string? NullIfEmpty(string text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();

    /// <summary>
    /// Rejects NaN and infinities as well as text that does not parse.
    /// </summary>
    private static bool IsFiniteNumber(string text) => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && double.IsFinite(value);

    /// <summary>
    /// Mutable scratch state for one field while its lines are read. Invalid makes ReadValue reject
    /// the field, while InvalidCondition drops only its condition.
    /// </summary>
    private sealed class Field(string name, string declaration, string description)
    {
        public List<string> Continuation { get; } = new();

        public List<string>? Values { get; set; }

        public bool Invalid { get; set; }

        public string? ConditionLine { get; set; }

        public int ConditionIndent { get; set; }

        public int? ValuesIndent { get; set; }

        public bool InvalidCondition { get; set; }

        public string Name { get; } = name;

        public string Declaration { get; } = declaration;

        public string FirstLine { get; } = description;
    }
}
