/*
 * Immutable records describe help options: an option reuses the value schema and adds a category
 * plus nested parameter schemas, and a condition links a value to another parameter's values.
 */
using System.Text.Json.Serialization;

namespace HWEncVppPreview.Core;

public sealed record HelpCondition(string Parameter, HelpConditionKind Kind, IReadOnlyList<string> Values);

public record HelpValueSchema
{
    public required string Name { get; init; }
    /// <summary>
    /// Defaults to true, so an instance that sets only the required Name counts as name-only.
    /// </summary>
    public bool IsNameOnly { get; init; } = true;
    public string Description { get; init; } = "";
    public string? Type { get; init; }
    public bool IsStructured { get; init; }
    public bool IsFromTo { get; init; }
    public HelpCondition? Condition { get; init; }
    public string? DefaultValue { get; init; }
    public bool IsDerivedDefault { get; init; }
    public HelpValueRange? Range { get; init; }
    public IReadOnlyList<string> Values { get; init; } = [];
}

public sealed record HelpOptionSchema : HelpValueSchema
{
    public string? Category { get; init; }
    /// <summary>
    /// Collections default to empty rather than null when left unset.
    /// </summary>
    public IReadOnlyList<HelpValueSchema> Parameters { get; init; } = [];
    public IReadOnlyList<string> MainParameters { get; init; } = [];
}
