/*
 * Defines the internal contract for a preview display host. It covers settable state (busy flags,
 * error text, progress and log text), read-only encoder and input paths, and callbacks for
 * metadata, images, timing and failures. Two public enums choose the display layout and the seek
 * phase.
 */
using System.Threading.Channels;

namespace HWEncVppPreview.Core;

internal interface IEncoderPreviewHost
{
    bool IsBusy { get; set; }
    /// <summary>
    /// ErrorText and Progress have only setters, so callers can push these values but never read
    /// them back.
    /// </summary>
    string ErrorText { set; }
    PreviewProgress Progress { set; }
    string EncoderPath { get; }
    string InputPath { get; }
    EncoderPreviewConfiguration GetConfiguration(string encoder, string input);
    IReadOnlyList<string> GetInputArgs();
    void ApplyMetadata(string encoder, EncoderPreviewMetadata metadata);
    void MetadataUnavailable(string message);
    void MetadataReady();
    void ShowInputInfo(InputInfo info);
    void ShowExceptionError(string message, string diagnostics, Exception? exception);
    void CancelInputEdit();
    bool IsBeforeBusy { get; set; }
    string LogText { get; set; }
    /// <summary>
    /// Returns a Task, so a caller can await conversion and presentation before going on.
    /// </summary>
    Task ConvertAndPresentAsync(EncoderPreviewSession.ImageWork image);
    void ClearBeforeImage();
    void StateChanged(string property);
    void ShowTime(double seconds);
    void ShowDuration(double? seconds);
    void ShowElapsed(double seconds);
    /// <summary>
    /// The exception is optional and defaults to null.
    /// </summary>
    void ShowPreviewFailure(PreviewFailureKind kind, string diagnostics, Exception? exception = null);
    void BeginShutdown();
    void ClearAfterImage();
    void RefreshColorInfo();
}

public enum EncoderPreviewDisplayMode
{
    After = 0,
    Before = 1,
    Split = 2,
    SideBySide = 3
}

public enum EncoderPreviewSeekPhase
{
    Drag = 0,
    Commit = 1
}
