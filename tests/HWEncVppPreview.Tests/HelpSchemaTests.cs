/*
 * Verifies that HelpSchema turns encoder help text into VPP options with categories, descriptions
 * and typed parameters, and that bad declarations are reduced to bare names. It also checks the
 * capabilities CommandBuilder reads from the same text.
 */
using HWEncVppPreview.Core;
using Xunit;

namespace HWEncVppPreview.Tests;

public class HelpSchemaTests
{
    /// <summary>The help text example of ../shared/gaps/encoder.md.</summary>
    internal const string Help = """
        Output Options:
          --timestamp-passthrough        pass through input timestamps

        VPP Options:
          [denoise] Noise reduction
           --vpp-smooth [<param1>=<value>][,<param2>=<value>][...]
                                         smoothing denoise filter
            params
              strength=<int> Filter strength (default: 3, range: 0..20)
              quality=<string> Processing quality (default: normal)
                values: low, normal, high
              fast=<bool> Use fast mode (default: false)
          [color] Color adjustment
           --vpp-tweak [<param1>=<value>][,<param2>=<value>][...]
                                         brightness and contrast
            main: brightness, contrast
            params
              brightness=<float> Brightness (default: 0.0, range: -1.0..1.0)
              contrast=<float> Contrast (default: 1.0, range: -2.0..2.0)

        Other Options:
          --log-level <level>            set log level
        """;

    /// <summary>
    /// Parsed once and shared with EditingTests, so changing Help changes the completions and edits
    /// those tests expect.
    /// </summary>
    internal static HelpSchema Schema { get; } = new(Help);

    [Fact]
    public void ExampleHelpBecomesSchema()
    {
        // Only options under VPP Options become entries; --timestamp-passthrough and --log-level
        // sit in other sections and are left out.
        Assert.Equal(["--vpp-smooth", "--vpp-tweak"], Schema.OptionNames);
        Assert.Null(Schema.Lookup("--log-level"));

        var smooth = Schema.Lookup("--vpp-smooth")!;
        // --vpp-smooth has no main: line, so MainParameters is empty. Its parameters keep their
        // order from the help text.
        Assert.False(smooth.IsNameOnly);
        Assert.Equal("denoise", smooth.Category);
        Assert.Equal("smoothing denoise filter", smooth.Description);
        Assert.Null(smooth.Type);
        Assert.Empty(smooth.MainParameters);
        Assert.Equal(["strength", "quality", "fast"], smooth.Parameters.Select(p => p.Name));

        var strength = smooth.Parameters[0];
        Assert.Equal(("int", "3", "Filter strength"), (strength.Type, strength.DefaultValue, strength.Description));
        // Range bounds keep the help's own strings: 0..20 becomes ("0", "20"), and -1.0..1.0 keeps
        // its decimal places.
        Assert.Equal(new HelpValueRange("0", "20"), strength.Range);
        var quality = smooth.Parameters[1];
        Assert.Equal(("string", "normal"), (quality.Type, quality.DefaultValue));
        Assert.Equal(["low", "normal", "high"], quality.Values);
        // A values: line fills Values but produces no Range.
        Assert.Null(quality.Range);
        var fast = smooth.Parameters[2];
        Assert.Equal(("bool", "false"), (fast.Type, fast.DefaultValue));

        var tweak = Schema.Lookup("--vpp-tweak")!;
        Assert.Equal("color", tweak.Category);
        Assert.Equal(["brightness", "contrast"], tweak.MainParameters);
        Assert.Equal(new HelpValueRange("-1.0", "1.0"), tweak.Parameters[0].Range);
        Assert.Equal(("float", "1.0"), (tweak.Parameters[1].Type, tweak.Parameters[1].DefaultValue));

        // Capabilities come from a separate HelpIndex over the same text. --timestamp-passthrough
        // appears under Output Options, while no line in this help turns on OpenClTaskThreads.
        var capabilities = CommandBuilder.CapabilitiesFromHelp(new HelpIndex(Help));
        Assert.True(capabilities.TimestampPassthrough);
        Assert.False(capabilities.OpenClTaskThreads);
    }

    [Fact]
    public void BadDeclarationsKeepOnlyTheName()
    {
        // level has no default, span has a reversed range, and gain has a non-integer default for
        // an int. These three keep only their names, while mode and depth stay fully typed.
        var schema = new HelpSchema("""
            VPP Options:
              [edge] Edges
               --vpp-sharp [<param1>=<value>][...]
                params
                  level=<int> No default given
                  span=<float> Reversed range (default: 1.0, range: 5..1)
                  gain=<int> Not an int default (default: 1.5)
                  mode=<string> Mode (default: soft)
                    values: soft, hard
                  depth=<int> Depth (default: 2, range: 0..)
                    when: mode=hard
              [bogus] Unknown category
               --vpp-odd [<param1>=<value>]
                params
                  x=<int> X (default: 1)
            Other Options:
               --vpp-late [<param1>=<value>]
                params
                  y=<int> Y (default: 1)
            """);

        var sharp = schema.Lookup("--vpp-sharp")!;
        // The flags follow the order level, span, gain, mode, depth.
        Assert.Equal([true, true, true, false, false], sharp.Parameters.Select(p => p.IsNameOnly));
        var depth = sharp.Parameters[4];
        // The open-ended range 0.. keeps a null maximum. The when: line becomes an Equals
        // condition on mode with the single value hard.
        Assert.Equal(new HelpValueRange("0", null!), depth.Range);
        Assert.Equal(("mode", HelpConditionKind.Equals), (depth.Condition!.Parameter, depth.Condition.Kind));
        Assert.Equal(["hard"], depth.Condition.Values);

        // Outside a known category or the VPP section only the parameter names remain.
        foreach (var name in new[] { "--vpp-odd", "--vpp-late" })
        {
            // x=<int> and y=<int> are well formed, yet both options still lose their category and
            // parameter details.
            var option = schema.Lookup(name)!;
            Assert.True(option.IsNameOnly);
            Assert.Null(option.Category);
            Assert.True(option.Parameters.Single().IsNameOnly);
        }
    }
}
