/*
 * Exercises the filter-line editing helpers against the shared help schema: completion contexts,
 * offered items and applying them, reading and rewriting parameters, and nudging numbers by their
 * last digit. Complete runs the three completion calls in the order an editor does: it gets the
 * context at the caret, then the items, then applies one. Each completion test therefore relies on
 * GetContext returning a context.
 */
using HWEncVppPreview.Core;
using Xunit;

namespace HWEncVppPreview.Tests;

public class EditingTests
{
    private static readonly HelpSchema Schema = HelpSchemaTests.Schema;

    /// <summary>
    /// The caret defaults to the end of the text. Single throws if choice is offered zero times or
    /// more than once, so a missing or duplicated suggestion fails the test.
    /// </summary>
    private static CompletionResult Complete(string text, string choice, int? caret = null)
    {
        var context = FilterCompletion.GetContext(text, caret ?? text.Length, Schema)!;
        var item = FilterCompletion.GetItems(context, CompletionOrder.Alphabetical).Single(item => item.Text == choice);
        return FilterCompletion.Apply(text, context, item);
    }

    [Fact]
    public void CompletionWalksFromOptionToParameterToValue()
    {
        // The caret at 7 is the end of "--vpp-s", so an option completion replaces the whole
        // prefix, from 0 with length 7.
        var option = FilterCompletion.GetContext("--vpp-s", 7, Schema)!;
        Assert.Equal((CompletionKind.Option, 0, 7), (option.Kind, option.ReplaceStart, option.ReplaceLength));
        Assert.Equal(["--vpp-smooth"], FilterCompletion.GetItems(option, CompletionOrder.Category).Select(item => item.Text));
        // --log matches no VPP option, so GetContext returns no context at all rather than an
        // empty one.
        Assert.Null(FilterCompletion.GetContext("--log", 5, Schema));
        // In this small schema the other category comes first in the text. Category order still
        // puts --vpp-z first, so it ranks deinterlace ahead of other instead of following text
        // order, while alphabetical order sorts by name.
        var sorted = new HelpSchema("VPP Options:\n  [other] Other\n   --vpp-a  a\n  [deinterlace] Deinterlace\n   --vpp-z  z\n");
        var all = FilterCompletion.GetContext("", 0, sorted)!;
        Assert.Equal(["--vpp-z", "--vpp-a"], FilterCompletion.GetItems(all, CompletionOrder.Category).Select(item => item.Text));
        Assert.Equal(["--vpp-a", "--vpp-z"], FilterCompletion.GetItems(all, CompletionOrder.Alphabetical).Select(item => item.Text));

        var afterOption = Complete("--vpp-s", "--vpp-smooth");
        // Choosing the option inserts it with a trailing space and puts the caret at 13, just past
        // that space. The result carries a follow-up context for parameter names.
        Assert.Equal(("--vpp-smooth ", 13, CompletionKind.ParameterName), (afterOption.Text, afterOption.Caret, afterOption.Next!.Kind));

        // Names already used are not offered again.
        var names = FilterCompletion.GetContext("--vpp-smooth strength=5,", 24, Schema)!;
        Assert.Equal(["fast", "quality"], FilterCompletion.GetItems(names, CompletionOrder.Alphabetical).Select(item => item.Text));
        // A blank name before =1 does not count as used, so the list matches the one without it;
        // caret 28 is the end of the text.
        var blankName = FilterCompletion.GetContext("--vpp-smooth strength=5, =1,", 28, Schema)!;
        Assert.Equal(["fast", "quality"], FilterCompletion.GetItems(blankName, CompletionOrder.Alphabetical).Select(item => item.Text));

        // A listed value stays open with the values offered next; numbers and bools get their default.
        var quality = Complete("--vpp-smooth strength=5,q", "quality");
        Assert.Equal("--vpp-smooth strength=5,quality=", quality.Text);
        var values = FilterCompletion.GetItems(quality.Next!, CompletionOrder.Alphabetical);
        Assert.Equal(["low", "normal", "high"], values.Select(item => item.Text));
        Assert.Equal([false, true, false], values.Select(item => item.IsDefault));
        // strength is an int with default 3, so the value is filled in and no follow-up context
        // remains; fast is a bool and gets its false default the same way.
        var strength = Complete("--vpp-smooth s", "strength");
        Assert.Equal(("--vpp-smooth strength=3", null), (strength.Text, strength.Next));
        Assert.Equal("--vpp-smooth fast=false", Complete("--vpp-smooth f", "fast").Text);

        // Renaming a name in front of an existing value keeps the value and moves the caret past it.
        var renamed = Complete("--vpp-tweak br=0.5", "brightness", 14);
        Assert.Equal(("--vpp-tweak brightness=0.5", 26), (renamed.Text, renamed.Caret));
        // ValueAt at 24 finds the value 0.5 at offset 23 (just past the '=' at 22) with length 3,
        // tied to brightness, the first tweak parameter.
        Assert.Equal(new ValueSpan(23, 3, Schema.Lookup("--vpp-tweak")!.Parameters[0]), FilterCompletion.ValueAt(renamed.Text, 24, Schema));
    }

    [Fact]
    public void EditorReadsAndRewritesParameters()
    {
        const string line = "--vpp-tweak brightness=0.5,contrast=1.2";
        // gamma is not in the schema, yet the line still reads as parameter form: the summary
        // joins pairs with a comma and a space, and gamma lands in Unknown.
        var info = FilterLineEditor.Read(line + ",gamma=2", Schema);
        Assert.Equal(FilterLineForm.Parameters, info.Form);
        Assert.Equal("brightness=0.5, contrast=1.2, gamma=2", FilterLineEditor.Summary(info));
        Assert.Equal(["gamma"], info.Unknown);
        // A name repeated in another case, pairs separated by spaces, and an unknown option each
        // make the line uneditable.
        Assert.Equal(FilterLineForm.Unavailable, FilterLineEditor.Read("--vpp-tweak brightness=1,BRIGHTNESS=2", Schema).Form);
        Assert.Equal(FilterLineForm.Unavailable, FilterLineEditor.Read("--vpp-tweak a=1 b=2", Schema).Form);
        Assert.Equal(FilterLineForm.Unavailable, FilterLineEditor.Read("--vpp-unknown", Schema).Form);

        Assert.Equal("--vpp-tweak brightness=0.25,contrast=1.2", FilterLineEditor.SetValue(line, Schema, "brightness", "0.25"));
        // Removing a pair also drops its separating comma, and removing the last pair leaves the
        // bare option.
        Assert.Equal("--vpp-tweak contrast=1.2", FilterLineEditor.SetValue(line, Schema, "brightness", null));
        Assert.Equal("--vpp-tweak brightness=0.5", FilterLineEditor.SetValue(line, Schema, "contrast", null));
        Assert.Equal("--vpp-tweak", FilterLineEditor.SetValue("--vpp-tweak contrast=1", Schema, "contrast", null));
        // A value containing a space is written in quotes.
        Assert.Equal("--vpp-smooth quality=\"a b\"", FilterLineEditor.SetValue("--vpp-smooth", Schema, "quality", "a b"));
        // A value containing a comma, or a name the schema does not list, leaves the line
        // unchanged.
        Assert.Equal(line, FilterLineEditor.SetValue(line, Schema, "contrast", "1,2"));
        Assert.Equal(line, FilterLineEditor.SetValue(line, Schema, "gamma", "2"));

        var tweak = Schema.Lookup("--vpp-tweak")!;
        // An int parameter's 7 is written without decimals, and a float's 0.7 is written as 0.7.
        Assert.Equal(("7", "0.7"), (FilterLineEditor.FormatNumber(7, Schema.Lookup("--vpp-smooth")!.Parameters[0]), FilterLineEditor.FormatNumber(0.7, tweak.Parameters[0])));
    }

    /// <summary>
    /// Worked rows: 9 at the end steps to 10 and the caret moves to 11 to stay at the end; -1 steps
    /// to 0; 007 keeps its width as 008. Coarse steps by 0.1, so 1.25 becomes 1.15. 0.95 + 0.1 is
    /// clamped to the maximum and written as 1.00. 0.2 − 0.1 falls below 0.125 and takes that
    /// minimum, with the caret at 7. 5 at the maximum stays 5.
    /// </summary>
    [Theory]
    [InlineData("strength=9", 10, 1, false, null, null, "strength=10", 11)]
    [InlineData("x -1 y", 4, 1, false, null, null, "x 0 y", 3)]
    [InlineData("007", 0, 1, false, null, null, "008", 0)]
    [InlineData("b=1.25", 6, -1, true, null, null, "b=1.15", 6)]
    [InlineData("b=0.95", 6, 1, true, "-1.0", "1.0", "b=1.00", 6)]
    [InlineData("b=0.2", 5, -1, true, "0.125", null, "b=0.125", 7)]
    [InlineData("b=5", 3, 1, false, "0", "5", "b=5", 3)]
    public void NudgeStepsTheLastDigitWithinRange(string text, int caret, int direction, bool coarse,
        string? minimum, string? maximum, string expected, int expectedCaret)
    {
        // A range is built only when a bound is given. A row may leave one bound null, as the
        // 0.125 row does.
        var range = minimum is null && maximum is null ? null : new HelpValueRange(minimum!, maximum!);
        Assert.Equal(new NumberNudgeResult(expected, expectedCaret), NumberNudge.TryNudge(text, caret, direction, coarse, range));
    }

    [Fact]
    public void NudgeLeavesOtherTextAlone()
    {
        // A digit inside a word such as x264, a number with two points, and a caret that is not on
        // a number all give null.
        Assert.Null(NumberNudge.TryNudge("x264", 2, 1));
        Assert.Null(NumberNudge.TryNudge("1.2.3", 1, 1));
        Assert.Null(NumberNudge.TryNudge("a = 1", 1, 1));
        // A reversed range gives null instead of a clamp, and a direction other than ±1 throws.
        Assert.Null(NumberNudge.TryNudge("1", 0, 1, range: new HelpValueRange("5", "1")));
        Assert.Throws<ArgumentOutOfRangeException>(() => NumberNudge.TryNudge("1", 0, 2));
    }
}
