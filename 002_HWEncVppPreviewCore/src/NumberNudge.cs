/*
 * Finds the number literal touching the caret and steps it by one unit of its last decimal place,
 * or ten units when coarse. The result is clamped to an optional minimum and maximum given as
 * text. The rewritten literal keeps its decimal places and leading-zero width, and only that
 * literal changes in the text. Bounds are accepted only when decimal holds them exactly. Null is
 * returned whenever the literal, the bounds or the arithmetic cannot be handled without altering
 * the format or losing precision.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace HWEncVppPreview.Core;

public sealed record NumberNudgeResult(string Text, int Caret);

/// <summary>
/// キャレット位置の数値を、指定された値域の範囲内で増減する。
/// 元の数値と同じ書式で書き直し、書式を保てない値は変更しない。
/// </summary>
public static class NumberNudge
{
    private static readonly Regex Number = new("-?\\d+(?:\\.\\d+)?", RegexOptions.CultureInvariant);
    private static readonly Regex Bound = new(
        @"^(?<sign>[+-]?)(?<whole>[0-9]*)(?:\.(?<fraction>[0-9]*))?(?:[eE](?<exponent>[+-]?[0-9]+))?$",
        RegexOptions.CultureInvariant);

    public static NumberNudgeResult? TryNudge(
        string text, int caret, int direction, bool coarse = false, HelpValueRange? range = null)
    {
        ArgumentNullException.ThrowIfNull(text);
        if (direction is not (1 or -1))
            throw new ArgumentOutOfRangeException(nameof(direction));
        // A caret outside the text yields null rather than an exception, unlike an invalid
        // direction.
        if (caret < 0 || caret > text.Length)
            return null;

        decimal? low = null, high = null;
        if (range is not null)
        {
            if (range.Minimum is not null)
            {
                if (!TryBound(range.Minimum, out var value)) return null;
                low = value;
            }
            if (range.Maximum is not null)
            {
                if (!TryBound(range.Maximum, out var value)) return null;
                high = value;
            }
            if (low > high) return null;
        }

        foreach (Match match in Number.Matches(text))
        {
            // The caret may sit at either end of the literal. A skipped match lets the search go
            // on to later matches.
            if (caret < match.Index || caret > match.Index + match.Length)
                continue;
            var end = match.Index + match.Length;
            // Literals glued to identifier characters are left alone, e.g. 264 in x264, or both 1
            // and -2 in 1-2.
            if ((match.Index > 0 && IsIdentifierPart(text[match.Index - 1]))
                || (end < text.Length && IsIdentifierPart(text[end])))
            {
                continue;
            }

            var literal = match.Value;
            var point = literal.IndexOf('.');
            var digits = point < 0 ? 0 : literal.Length - point - 1;
            if (digits > 28 || !decimal.TryParse(
                    literal, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                    CultureInfo.InvariantCulture, out var value))
            {
                return null;
            }

            var unsigned = literal.StartsWith('-') ? literal[1..] : literal;
            var unsignedPoint = unsigned.IndexOf('.');
            var unsignedWhole = unsignedPoint < 0 ? unsigned : unsigned[..unsignedPoint];
            var canonicalWhole = unsignedWhole.TrimStart('0');
            if (canonicalWhole.Length == 0)
                canonicalWhole = "0";
            // Leading zeros are dropped for comparison, e.g. 007.50 becomes 7.50, which the F2
            // output must reproduce.
            var canonical = (value < 0 ? "-" : "")
                + canonicalWhole
                + (unsignedPoint < 0 ? "" : unsigned[unsignedPoint..]);
            // decimal.ToStringのフォーマット情報が失われる値は丸め直さない。
            if (value.ToString("F" + digits.ToString(), CultureInfo.InvariantCulture) != canonical)
                return null;

            try
            {
                // The step is one unit in the last decimal place: for 7.50 it is 0.01, or 0.1 when
                // coarse.
                var step = coarse ? new decimal(10) : decimal.One;
                for (var index = 0; index < digits; index++)
                    step /= 10;
                decimal next;
                // A value already at or beyond the bound in the step's direction snaps to that
                // bound instead of moving further out.
                if (direction > 0 && high is { } upper && value >= upper)
                    next = upper;
                else if (direction < 0 && low is { } lower && value <= lower)
                    next = lower;
                else
                {
                    try
                    {
                        next = value + direction * step;
                        // When the value has so many significant digits that the sum gets rounded,
                        // the difference no longer equals the step and the nudge is refused.
                        if (next - value != direction * step)
                            return null;
                    }
                    catch (OverflowException)
                    {
                        // 値域の端の増分は、値域内の端へ丸める。
                        if (direction > 0 && high is { } ceiling)
                            next = ceiling;
                        else if (direction < 0 && low is { } floor)
                            next = floor;
                        else
                            return null;
                    }
                }
                if (low is { } lowerBound && next < lowerBound)
                    next = lowerBound;
                if (high is { } upperBound && next > upperBound)
                    next = upperBound;

                var neededDigits = 0;
                var scaled = next;
                // Counts the decimal places next needs, so a bound finer than the literal widens
                // the output. For example, 0.1 stepped down with a minimum of 0.125 prints as
                // 0.125.
                while (scaled != decimal.Truncate(scaled))
                {
                    scaled *= 10;
                    neededDigits++;
                }
                digits = Math.Max(digits, neededDigits);
                var replacement = next.ToString("F" + digits.ToString(), CultureInfo.InvariantCulture);
                // 整数部の桁数（先頭のゼロ）を元の数値に合わせる。
                var originalIntegerDigits = (point < 0 ? literal.Length : point)
                    - (literal.StartsWith('-') ? 1 : 0);
                var negative = replacement.StartsWith('-');
                var unsignedReplacement = negative ? replacement[1..] : replacement;
                var replacementPoint = unsignedReplacement.IndexOf('.');
                var replacementIntegerDigits = replacementPoint < 0
                    ? unsignedReplacement.Length
                    : replacementPoint;
                // Zeros are only added, never removed: 007.50 stepped up gives 007.51, while 99
                // stepped up gives 100.
                if (replacementIntegerDigits < originalIntegerDigits)
                    unsignedReplacement = new string('0', originalIntegerDigits - replacementIntegerDigits)
                        + unsignedReplacement;
                replacement = (negative ? "-" : "") + unsignedReplacement;
                var updated = text[..match.Index] + replacement + text[end..];
                // The caret keeps its distance from the number's end. In x=9 with the caret before
                // the 9, the result x=10 puts it at index 3, before the 0.
                var caretInNumber = match.Index
                    + Math.Clamp(caret - match.Index + replacement.Length - match.Length,
                        0, replacement.Length);
                return new NumberNudgeResult(updated, caretInNumber);
            }
            // decimalの範囲を超える演算に対する防御。
            catch (OverflowException) { return null; }
        }
        return null;
    }

    private static bool TryBound(string text, out decimal value)
    {
        value = 0;
        // The bound text and the parsed value must normalize alike. For example, 1.50 gives 15e-1
        // both ways, whereas 1e-30, which decimal cannot hold exactly, is refused.
        return decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
            && NormalizeBound(text) is { } normalized
            && normalized == NormalizeBound(value.ToString(CultureInfo.InvariantCulture));
    }

    private static string? NormalizeBound(string text)
    {
        // Rewrites a number as significant digits times a power of ten: 2.5E1 gives 25e0, and zero
        // in any spelling gives 0 without a sign.
        var match = Bound.Match(text.Trim());
        if (!match.Success)
            return null;
        var digits = match.Groups["whole"].Value + match.Groups["fraction"].Value;
        if (digits.Length == 0)
            return null;
        // The exponent is long, so subtracting the fraction length from an extreme parsed exponent
        // cannot overflow.
        long exponent = 0;
        var parsedExponent = 0;
        if (match.Groups["exponent"].Success
            && !int.TryParse(match.Groups["exponent"].Value, NumberStyles.AllowLeadingSign,
                CultureInfo.InvariantCulture, out parsedExponent))
        {
            return null;
        }

        digits = digits.TrimStart('0');
        if (digits.Length == 0)
            return "0";
        var trailing = digits.Length - digits.TrimEnd('0').Length;
        var sign = match.Groups["sign"].Value == "-" ? "-" : "";
        exponent += (long)parsedExponent
            - match.Groups["fraction"].Value.Length
            + trailing;
        return sign + digits[..^trailing] + "e" + exponent.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Sign and point characters count besides letters and digits, so numbers inside a dotted
    /// string like 1.2.3 are not nudged.
    /// </summary>
    private static bool IsIdentifierPart(char value) =>
        char.IsLetterOrDigit(value) || value is '_' or '-' or '+' or '.';
}
