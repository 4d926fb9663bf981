namespace HWEncVppPreview.Core;

/// <summary>
/// A sink that takes its own leases on the frames it keeps in OnFrame, so the backend may release
/// its reader lease as soon as OnFrame returns.
/// </summary>
internal interface IRawOwnedSink : IPreviewSink
{
}
