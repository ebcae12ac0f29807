using Microsoft.AspNetCore.Components;

namespace SpeakerBoxDesigner.Shared;

/// <summary>
/// What a <see cref="DesignCard"/> needs its hosting page to supply.
/// </summary>
public interface ICardHost
{
    /// <summary>Routes a card's callbacks.</summary>
    Task HandleCardEventAsync(EventCallbackWorkItem callback, object arg);

    /// <summary>Called when an unbound control changes.</summary>
    void OnParameterChanged();

    void Touch();
    /// <summary>
    /// Uses the same section key as ToggleSection and GoToSection, so a card must pass the
    /// identical string to all three.
    /// </summary>
    bool IsCollapsed(string key);

    /// <summary>Collapses/expands the named section.</summary>
    void ToggleSection(string key);

    /// <summary>Scrolls the editing view to the named section.</summary>
    Task GoToSection(string key);

    /// <summary>The label of <paramref name="direction"/> (+1 next, -1 previous) from the given
    /// section in the design calculation.</summary>
    string AdjacentDesignStep(string sectionKey, int direction);

    /// <summary>The reader's place in the design calculation for the given section.</summary>
    string DesignStepLabel(string sectionKey);
}
