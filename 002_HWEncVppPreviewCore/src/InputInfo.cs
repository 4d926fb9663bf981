/*
 * Holds an input video's size, frame rate, sample aspect ratio, chroma, bit depth and optional
 * timing, plus two exceptions that carry standard-error text when probing fails with an exit code
 * or times out.
 */
namespace HWEncVppPreview.Core;

using System;

public sealed record InputInfo(int Width, int Height, int FpsNum, int FpsDen, int SarNum, int SarDen, Y4mChroma Chroma, int BitDepth, string ColorSpaceTag, TimeSpan? Duration = null, double? TimestampOriginSeconds = null, bool TimestampOriginTrusted = true)
{
    /// <summary>
    /// Returns 0.0 instead of dividing when FpsDen is zero or negative; 30000/1001 gives about
    /// 29.97.
    /// </summary>
    public double Fps => FpsDen > 0 ? (double)FpsNum / FpsDen : 0.0;
}

public sealed class InputProbeException : Exception
{
    public InputProbeException(string message, int exitCode, string standardError) : base(message)
    {
        ExitCode = exitCode;
        StandardError = standardError;
    }
    public int ExitCode { get; }
    public string StandardError { get; }
}

public sealed class InputProbeTimeoutException : TimeoutException
{
    /// <summary>
    /// The inner exception is optional, so a timeout can be raised with or without an underlying
    /// cause.
    /// </summary>
    public InputProbeTimeoutException(string message, string standardError, Exception? innerException = null) : base(message, innerException)
    {
        StandardError = standardError;
    }
    public string StandardError { get; }
}
