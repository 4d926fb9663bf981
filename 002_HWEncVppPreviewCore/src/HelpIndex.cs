/*
 * Splits help text into sections, one per option. A heading line starts with an option name after
 * no indent or two to four spaces, and may list aliases after it. Each section runs from its
 * heading to the line before the next heading, and every name on the heading maps to that text.
 */
using System.Text.RegularExpressions;

namespace HWEncVppPreview.Core;

/// <summary>Indexes a help document by its CLI option headings.</summary>
public sealed class HelpIndex
{
    private static readonly Regex Heading = new(@"^(?: {2,4})?(?<name>--[a-z][a-z0-9-]*)(?=$|[\s,<\[/])", RegexOptions.CultureInvariant);
    /// <summary>
    /// \G makes each alias continue exactly where the previous name ended, so "  --foo, --bar
    /// &lt;n&gt;" yields --foo and --bar and stops at &lt;n&gt;.
    /// </summary>
    private static readonly Regex Alias = new(@"\G(?:\s*[,/]\s*| +)(?<name>--[a-z][a-z0-9-]*)(?=$|[\s,<\[/])", RegexOptions.CultureInvariant);
    private readonly Dictionary<string, string> _sections = new(StringComparer.Ordinal);

    public HelpIndex(string helpText)
    {
        ArgumentNullException.ThrowIfNull(helpText);
        string[] lines = helpText.Replace("\r\n", "\n").Split('\n');
        var starts = new List<(int Line, string[] Names)>();
        for (int i = 0; i < lines.Length; ++i)
        {
            Match match = Heading.Match(lines[i]);
            if (!match.Success) continue;
            var names = new List<string> { match.Groups["name"].Value };
            int position = match.Length;
            for (;;)
            {
                Match alias = Alias.Match(lines[i], position);
                if (!alias.Success) break;
                names.Add(alias.Groups["name"].Value);
                position += alias.Length;
            }
            starts.Add((i, names.ToArray()));
        }
        for (int index = 0; index < starts.Count; ++index)
        {
            int limit = index + 1 < starts.Count ? starts[index + 1].Line : lines.Length;
            string section = string.Join("\n", lines[starts[index].Line..limit]).TrimEnd();
            // A name repeated in a later heading keeps its first section.
            foreach (string name in starts[index].Names) _sections.TryAdd(name, section);
        }
        OptionNames = Array.AsReadOnly(_sections.Keys.ToArray());
    }

    public IReadOnlyList<string> OptionNames { get; }

    /// <summary>
    /// Unknown names give an empty string.
    /// </summary>
    public string Lookup(string optionName) => _sections.GetValueOrDefault(optionName, "");
}
