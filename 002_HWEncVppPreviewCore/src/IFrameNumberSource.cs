/*
 * Public disposable contract serving frame info, optional per-position properties and frames.
 */
using System.Text.Json;

namespace HWEncVppPreview.Core;

public interface IFrameNumberSource : IDisposable
{
    FrameNumberInfo Info { get; }
    KfmFrameProperties? GetProperties(int position);
    Y4mFrame GetFrame(int position);
}
