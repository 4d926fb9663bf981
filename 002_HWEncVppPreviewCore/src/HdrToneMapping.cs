/*
 * Converts PQ and HLG signals to light and compresses highlights for an 8-bit preview. Exact
 * transfer formulas fill float tables once when the type loads. The hot-path helpers clamp their
 * input, take a square root where needed, and interpolate linearly between neighboring entries.
 * MapLuminance rolls values above a knee toward 1, and HdrDisplaySettings carries the nits values
 * checked before use.
 */
using System.Runtime.CompilerServices;

namespace HWEncVppPreview.Core;

public sealed record HdrDisplaySettings
{
    public double ReferenceWhiteNits { get; init; } = 203;
    public double PeakNits { get; init; } = 1000;

    internal void Validate()
    {
        // Reference white must lie in 50..1000 nits and peak must not be below it; NaN and
        // infinities fail both checks.
        if (!double.IsFinite(ReferenceWhiteNits) || ReferenceWhiteNits is < 50 or > 1000)
            throw new ArgumentOutOfRangeException(nameof(ReferenceWhiteNits));
        if (!double.IsFinite(PeakNits) || PeakNits < ReferenceWhiteNits)
            throw new ArgumentOutOfRangeException(nameof(PeakNits));
    }
}

/// <summary>
/// Display-referred ST 2084 / HLG transfer functions and tone map for preview rendering.
/// </summary>
public static class HdrToneMapping
{
    public const double Knee = 0.75;

    // Built once from the exact formulas, then used with both neighbors to keep
    // the preview map monotonic.
    private const int TransferSize = 16 * 1024;
    private const int GammaSize = 8 * 1024;
    internal const int TransferLookupSize = TransferSize;
    internal const int GammaLookupSize = GammaSize;
    private static readonly float[] PqTable = MakeTable(TransferSize, PqToNits);
    private static readonly float[] HlgTable = MakeTable(TransferSize, HlgInverseOetf);
    // OOTF is evaluated on sqrt(Y): this makes the table, exponent, and SDR gamma
    // all piecewise/smooth and avoids adding another double-pow per component.
    private static readonly float[] OotfTable = MakeTable(TransferSize, x => 1000 * Math.Pow(x * x, 0.2));
    /// <summary>
    /// Stores 255·L^(1/2.4) against sqrt(L), which spends more entries near black; Encode adds 0.5
    /// to round and clamps to a byte.
    /// </summary>
    private static readonly float[] GammaTable = MakeTable(GammaSize, x => 255 * Math.Pow(x * x, 1 / 2.4));

    public static double PqToNits(double signal)
    {
        const double m1 = 2610.0 / 16384, m2 = 2523.0 / 32 , c1 = 3424.0 / 4096, c2 = 2413.0 / 128, c3 = 2392.0 / 128;
        double power = Math.Pow(Math.Clamp(signal, 0, 1), 1 / m2);
        // Signal 1 gives power 1 and (1 - c1)/(c2 - c3) = 1, so 10000 nits; signal 0 gives 0.
        return 10000 * Math.Pow(Math.Max(power - c1, 0) / (c2 - c3 * power), 1 / m1);
    }

    public static double HlgInverseOetf(double signal)
    {
        signal = Math.Clamp(signal, 0, 1);
        const double a = 0.17883277, b = 1 - 4 * a, c = 0.55991073;
        // The two branches meet at 0.5 (0.25/3 = 1/12), and signal 1 yields about 1.0.
        return signal <= 0.5 ? signal * signal / 3 : (Math.Exp((signal - c) / a) + b) / 12;
    }

    public static double HlgToNits(double signal) => 1000 * Math.Pow(HlgInverseOetf(signal), 1.2);

    public static double MapLuminance(double normalized, double peakNormalized)
    {
        if (!double.IsFinite(peakNormalized) || peakNormalized < 1) throw new ArgumentOutOfRangeException(nameof(peakNormalized));
        // Below the knee luminance passes through, with negatives clamped to 0.
        if (normalized <= Knee) return Math.Max(0, normalized);
        if (normalized >= peakNormalized) return 1;
        double t = normalized - Knee;
        // b makes the curve reach exactly 1 at the peak: with t = peak - Knee, t/(1 + b·t) =
        // t/(4t) = 0.25, and Knee + 0.25 = 1; a peak of 1 gives b = 0, an identity segment.
        double b = 4 - 1 / (peakNormalized - Knee);
        return Knee + t / (1 + b * t);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static float Linearize(float signal, bool hlg) => Lookup(hlg ? HlgTable : PqTable, TransferSize, signal);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static float HlgOotf(float luminance) => Lookup(OotfTable, TransferSize, MathF.Sqrt(Math.Clamp(luminance, 0, 1)));

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static byte Encode(float linear) =>
        (byte)Math.Clamp((int)(Lookup(GammaTable, GammaSize, MathF.Sqrt(Math.Clamp(linear, 0, 1))) + 0.5f), 0, 255);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static float Lookup(float[] table, int size, float value)
    {
        // Tables hold size + 1 entries, so the value 1 lands on i = size - 1 with fraction 1 and
        // reads the last entry.
        float position = Math.Clamp(value, 0, 1) * size;
        int i = Math.Min((int)position, size - 1);
        return table[i] + (table[i + 1] - table[i]) * (position - i);
    }

    internal static float[] TransferLookup(bool hlg) => hlg ? HlgTable : PqTable;
    internal static float[] OotfLookup => OotfTable;
    internal static float[] GammaLookup => GammaTable;

    private static float[] MakeTable(int size, Func<double, double> function)
    {
        float[] table = new float[size + 1];
        for (int i = 0; i <= size; ++i) table[i] = (float)function((double)i / size);
        return table;
    }
}
