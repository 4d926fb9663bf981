/*
 * Measures how fast an input position, in seconds, advances against a TimeProvider clock while
 * reading is on, and turns that into a cautious time-to-target estimate. Observe closes a block
 * once at least 100 ms and two frames have passed, storing its rate in a two-slot ring.
 * TryEstimate needs two closed blocks and takes the lowest of the overall, recent-block and
 * open-block rates.
 */
namespace HWEncVppPreview.Core;

internal sealed class ForwardReadProgress
{
    internal static readonly TimeSpan MinimumBlock = TimeSpan.FromMilliseconds(100);

    private int _completedBlocks;
    private int _blockFrames;
    private bool _hasFrame;
    private long _firstAt;
    private long _blockAt;
    private long _lastAt;
    private double _firstInput;
    private double _blockInput;
    private double _lastInput;
    private double _maxGap;
    private double _maxBlockSeconds;
    /// <summary>
    /// Holds the two latest closed-block rates, written at index _completedBlocks modulo the
    /// length.
    /// </summary>
    private readonly double[] _recentRates = new double[2];
    internal bool Reading { get; private set; }
    internal void SetReading(bool reading)
    {
        if (Reading == reading)
            return;
        Reading = reading;
        ResetFrames();
    }
    private void ResetFrames()
    {
        _hasFrame = false;
        _completedBlocks = 0;
        _blockFrames = 0;
        _maxGap = 0;
        _maxBlockSeconds = 0;
    }
    internal void Observe(TimeProvider clock, double input)
    {
        if (!Reading || !double.IsFinite(input))
        {
            ResetFrames();
            return;
        }
        var now = clock.GetTimestamp();
        // A position that does not move forward, such as a backward jump, starts a fresh
        // measurement.
        if (_hasFrame && input <= _lastInput)
            ResetFrames();
        if (!_hasFrame)
        {
            _hasFrame = true;
            _firstAt = _blockAt = _lastAt = now;
            _firstInput = _blockInput = _lastInput = input;
            return;
        }
        _maxGap = Math.Max(_maxGap, input - _lastInput);
        _lastInput = input;
        _lastAt = now;
        _blockFrames++;
        var elapsed = clock.GetElapsedTime(_blockAt, now).TotalSeconds;
        if (elapsed < MinimumBlock.TotalSeconds || _blockFrames < 2)
            return;
        // Example: a block starting at input 5.0 that reaches 5.5 after 0.2 s stores a rate of
        // 2.5.
        _recentRates[_completedBlocks % _recentRates.Length] = (input - _blockInput) / elapsed;
        _completedBlocks++;
        _maxBlockSeconds = Math.Max(_maxBlockSeconds, elapsed);
        _blockAt = now;
        _blockInput = input;
        _blockFrames = 0;
    }
    internal bool TryEstimate(TimeProvider clock, double targetSeconds, double restartSeconds,
        out double etaSeconds, out double rate, out double age, out double maxGap)
    {
        etaSeconds = rate = age = double.NaN;
        maxGap = _maxGap;
        if (!Reading || !_hasFrame || _completedBlocks < _recentRates.Length || !(targetSeconds > _lastInput) ||
            restartSeconds <= 0 || !double.IsFinite(restartSeconds))
            return false;
        var duration = clock.GetElapsedTime(_firstAt, _lastAt).TotalSeconds;
        if (duration <= 0)
            return false;
        rate = Math.Min((_lastInput - _firstInput) / duration, _recentRates.Min());
        var blockSeconds = clock.GetElapsedTime(_blockAt, _lastAt).TotalSeconds;
        if (blockSeconds > 0)
            rate = Math.Min(rate, (_lastInput - _blockInput) / blockSeconds);
        age = clock.GetElapsedTime(_lastAt).TotalSeconds;
        // An age beyond the longest block seen means frames have stalled, so no estimate is given.
        if (rate <= 0 || !double.IsFinite(rate) || age > _maxBlockSeconds)
            return false;
        // The largest frame step is added as margin. Example: last 10.0, target 12.0, gap 0.04,
        // rate 2.0 and age 0.1 give 0.1 + 2.04 / 2 = 1.12 s, accepted only when restartSeconds
        // exceeds 2.24.
        etaSeconds = age + (targetSeconds - _lastInput + _maxGap) / rate;
        return etaSeconds < restartSeconds / 2;
    }
}
