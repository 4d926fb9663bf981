using System.Collections;

namespace HWEncVppPreview.Core;

/// <summary>
/// A list of frames that holds one lease per frame. A removed frame's lease goes to release, or
/// is disposed at once when there is none; Dispose releases every lease.
/// </summary>
internal sealed class RawFrameList(string kind, Action<IDisposable>? release) : IReadOnlyList<Y4mFrame>, IDisposable
{
    private readonly List<RawFrameLease> _leases = [];

    public int Count => _leases.Count;

    public Y4mFrame this[int index] => _leases[index].Frame;

    public void Add(Y4mFrame frame) => _leases.Add(RawFrameLease.Capture(frame, kind));

    public void AddRange(IEnumerable<Y4mFrame> frames)
    {
        foreach (var frame in frames) Add(frame);
    }

    public void RemoveAt(int index)
    {
        var lease = _leases[index];
        _leases.RemoveAt(index);
        Release(lease);
    }

    public void Clear()
    {
        var leases = _leases.ToArray();
        _leases.Clear();
        foreach (var lease in leases) Release(lease);
    }

    public void Dispose()
    {
        var leases = _leases.ToArray();
        _leases.Clear();
        foreach (var lease in leases) lease.Dispose();
    }

    public IEnumerator<Y4mFrame> GetEnumerator() => _leases.Select(lease => lease.Frame).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    private void Release(RawFrameLease lease)
    {
        if (release is null) lease.Dispose();
        else release(lease);
    }
}
