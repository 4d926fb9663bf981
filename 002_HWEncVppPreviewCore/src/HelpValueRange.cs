namespace HWEncVppPreview.Core;

/// <summary>Values read from an upstream option's own help section.</summary>
public sealed record HelpValueRange(string Minimum, string Maximum);
