using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using SpeakerBoxDesigner.Services;

namespace SpeakerBoxDesigner.Shared;

/// <summary>
/// Progress bar for the long calculations. It subscribes to the shared
/// <see cref="CalculationProgress"/> (updated from worker threads) and polls it
/// from a timer. Each poll is marshalled back through <c>InvokeAsync</c>, so every
/// render stays on the renderer's context. A job only gets a visible bar once it
/// has run longer than a short grace period. Renders nothing when no bar is shown.
/// </summary>
public class CalculationProgressBar : ComponentBase, IDisposable
{
    [Parameter, EditorRequired] public CalculationProgress Progress { get; set; } = default!;

    [Parameter] public string Lang { get; set; } = "en";

    // Grace period before a bar shows at all: calculations that finish faster
    // produce no visible bar.
    private static readonly TimeSpan ShowAfter = TimeSpan.FromMilliseconds(500);

    private System.Threading.Timer? _timer;
    private (double Fraction, string Stage, int Step, int Total, TimeSpan Elapsed)? _shown;
    private CalculationProgress? _subscribed;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Renders nothing until a job has passed the grace period, so short calculations leave no
        // trace in the page.
        if (_shown is not { } p) { return; }

        var percent = Percent(p.Fraction);
        var text = Text(p);

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "calc-progress");
        builder.AddAttribute(2, "role", "progressbar");
        builder.AddAttribute(3, "aria-valuemin", "0");
        builder.AddAttribute(4, "aria-valuemax", "100");
        builder.AddAttribute(5, "aria-valuenow", percent);
        builder.AddAttribute(6, "aria-label", text);

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "calc-progress-track");
        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "calc-progress-fill");
        builder.AddAttribute(11, "style", "width: " + percent + "%");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(12, "span");
        builder.AddAttribute(13, "class", "calc-progress-label");
        builder.AddContent(14, text);
        builder.CloseElement();

        builder.CloseElement();
    }

    protected override void OnParametersSet()
    {
        // Parameters are set again on every parent render; this check keeps the same handler from
        // being added once per render when Dispose removes it only once.
        if (ReferenceEquals(_subscribed, Progress)) { return; }
        if (_subscribed is not null) { _subscribed.Changed -= OnChanged; }
        _subscribed = Progress;
        Progress.Changed += OnChanged;
    }

    private void OnChanged()
    {
        // The timer is created on the first change and then reused for later changes. It fires at
        // once and then every 150 ms on a pool thread, so the callback goes through InvokeAsync
        // before touching component state.
        _timer ??= new System.Threading.Timer(
            _ => _ = InvokeAsync(Tick), null, 0, 150);
    }

    private void Tick()
    {
        (double Fraction, string Stage, int Step, int Total, TimeSpan Elapsed)? snap = Progress.Snapshot();
        // Debounce first appearance: a job becomes visible only after the grace
        // period and then keeps updating until it ends; the next job starts hidden.
        (double Fraction, string Stage, int Step, int Total, TimeSpan Elapsed)? visible =
            snap is { Elapsed: var jobElapsed } && jobElapsed >= ShowAfter
                ? snap : null;
        // Nothing is shown and nothing needs to be, so no render happens. Polling stops only once
        // there is no job at all. A job still inside the grace period keeps the timer running
        // until it either crosses the threshold or ends.
        if (visible is null && _shown is null)
        {
            if (snap is null) { _timer?.Dispose(); _timer = null; }
            return;
        }
        // When a shown job ends, visible is null while _shown is not, so one more render hides the
        // bar. The tick after that stops the timer.
        _shown = visible;
        StateHasChanged();
    }

    /// <summary>
    /// Clamped and culture-invariant, so aria-valuenow and the CSS width always get an integer from
    /// 0 to 100 written with ASCII digits. For example, 0.456 gives "46".
    /// </summary>
    private static string Percent(double fraction)
        => Math.Round(Math.Clamp(fraction, 0, 1) * 100)
            .ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// A step counter is added only for multi-step jobs; a single-step job shows just the stage
    /// name.
    /// </summary>
    private string Text((double Fraction, string Stage, int Step, int Total, TimeSpan Elapsed) p)
        => p.Total > 1
            ? Translations.Get(Lang, "progress_step_of", p.Stage, p.Step, p.Total)
            : p.Stage;

    public void Dispose()
    {
        // Unsubscribing keeps the shared progress object from calling into this component after it
        // is disposed.
        if (_subscribed is not null) { _subscribed.Changed -= OnChanged; }
        _timer?.Dispose();
    }
}
