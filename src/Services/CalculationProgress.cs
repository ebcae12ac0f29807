namespace SpeakerBoxDesigner.Services;

/// <summary>
/// Timing-estimated progress of the in-flight recalculation, as an ordered
/// checklist. The measure is an estimate, never a measured claim: the running
/// step's share is the time it has run against the duration its key took on
/// the previous run, capped below completion, and a step with no remembered
/// duration approaches its end without reaching it. The bar fills to 100 %
/// only on completion.
///
/// Stage timing is per step *key* rather than per recalculation, so later
/// durations overwrite a key's earlier value and a shrinking workload is not
/// budgeted by a stale larger value.
///
/// Thread-safety: all access is under one lock; Start and Finish end with
/// <see cref="Changed"/>.
/// </summary>
public sealed class CalculationProgress
{
    /// <summary>One checklist entry. The key identifies the bucket the
    /// duration is remembered and looked up by, so one bucket may serve
    /// several entries.</summary>
    public sealed record Step(string Key, string Label);

    /// <summary>A run id as <see cref="Start"/> returns it; it converts to and from the plain
    /// int id, so callers may keep either.</summary>
    public readonly record struct Run(int Id)
    {
        public static implicit operator Run(int id) => new(id);

        public static implicit operator int(Run run) => run.Id;
    }

    /// <summary>
    /// Injectable clock; every timestamp comes from it, so tests can control elapsed times.
    /// </summary>
    private readonly Func<DateTime> _now;
    private readonly object _gate = new();
    private readonly Dictionary<string, TimeSpan> _lastDuration = [];
    private IReadOnlyList<Step> _steps = [];
    /// <summary>
    /// -1 means no step has begun yet. Snapshot then shows step 1 with no share filled.
    /// </summary>
    private int _step = -1;
    /// <summary>Current recalc's id. Monotonic, so a caller holding an ended
    /// or superseded run id can't move the current recalc's bar.</summary>
    private int _run;
    /// <summary>Current recalc's start: the Elapsed readout.</summary>
    private DateTime _startedAt;
    /// <summary>Start of the current step.</summary>
    private DateTime _stepStartedAt;

    /// <summary>Injectable clock for the tests.</summary>
    public CalculationProgress(Func<DateTime>? now = null) => _now = now ?? (() => DateTime.UtcNow);

    /// <summary>Raised on start and on completion, not per tick.</summary>
    public event Action? Changed;

    /// <summary>Begin a fresh checklist and return its run id. Past durations
    /// are retained so subsequent recalcs are estimated from them.</summary>
    public int Start(IReadOnlyList<Step> steps)
    {
        int run;
        lock (_gate)
        {
            // Pre-increment makes the first id 1, so 0 is never issued and IsCurrent can reject
            // it.
            run = ++_run;
            _steps = steps;
            _step = -1;
            _startedAt = _stepStartedAt = _now();
        }
        // Raised after the lock is released, so handlers run without holding the gate.
        Changed?.Invoke();
        return run;
    }

    /// <summary>Move from the current step to <paramref name="index"/>,
    /// remembering how long the current one ran under its key. Ignored unless
    /// <paramref name="run"/> is current and the index is in range.</summary>
    public void BeginStep(int run, int index)
    {
        lock (_gate)
        {
            if (run != _run || index < 0 || index >= _steps.Count) return;
            var now = _now();
            // Records the step being left under its key, so the next run has a budget for it.
            // Re-entering the same index also records.
            if (_step >= 0) _lastDuration[_steps[_step].Key] = now - _stepStartedAt;
            _step = index;
            _stepStartedAt = now;
        }
    }

    /// <summary>Mark the checklist complete and clear the UI — only while
    /// <paramref name="run"/> is current, so ending a stale run can't clear
    /// the indicator of another recalculation.</summary>
    public void Finish(int run)
    {
        lock (_gate)
        {
            if (run != _run || _steps.Count == 0) return;
            // Records the last step too, before the list is cleared. Without this, the final step
            // would never get a budget.
            if (_step >= 0) _lastDuration[_steps[_step].Key] = _now() - _stepStartedAt;
            _steps = [];
            _step = -1;
        }
        Changed?.Invoke();
    }

    /// <summary>Whether <paramref name="run"/> is the recalc whose checklist
    /// is still showing.</summary>
    public bool IsCurrent(int run)
    {
        // An empty checklist means no recalc is showing, even for the latest id.
        lock (_gate) return run != 0 && run == _run && _steps.Count > 0;
    }

    /// <summary>Current timing-estimated progress, the current step's label,
    /// the 1-based step counter, the step count and the elapsed wall-clock
    /// time since Start, or <c>null</c> when no checklist is showing. The
    /// running step's share is its elapsed time over its key's remembered
    /// duration, capped at 95 %; without one it decays toward 90 %.</summary>
    public (double Fraction, string Label, int Step, int Total, TimeSpan Elapsed)? Snapshot()
    {
        lock (_gate)
        {
            if (_steps.Count == 0) return null;
            var now = _now();
            // Before the first BeginStep, the label and counter show step 1.
            var i = Math.Max(_step, 0);
            var within = 0.0;
            if (_step >= 0)
            {
                var elapsed = now - _stepStartedAt;
                // A zero budget counts as unknown, which also avoids dividing by zero. With a 4 s
                // budget, 2 s elapsed gives 0.5 and 10 s gives 0.95. With no budget, 1.5 s gives
                // 0.9 × (1 − e⁻¹) ≈ 0.57.
                within = _lastDuration.TryGetValue(_steps[i].Key, out var budget) && budget > TimeSpan.Zero
                    ? Math.Min(elapsed / budget, 0.95)
                    : 0.9 * (1 - Math.Exp(-elapsed.TotalSeconds / 1.5));
            }
            // Whole steps done plus the running share, over the count. With 4 steps, i = 1 and
            // within = 0.5, that is 1.5 / 4 = 0.375.
            return ((i + within) / _steps.Count, _steps[i].Label, i + 1, _steps.Count, now - _startedAt);
        }
    }
}
