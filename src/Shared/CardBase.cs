using Microsoft.AspNetCore.Components;
using SpeakerBoxDesigner.Models;
using SpeakerBoxDesigner.Services;

namespace SpeakerBoxDesigner.Shared;

/// <summary>
/// Base for the page's cards. A card reads and writes the shared <see cref="Design"/> and
/// dispatches its events to the <see cref="ICardHost"/> instead of handling them itself.
/// </summary>
public abstract class CardBase<THost> : ComponentBase, IHandleEvent where THost : class, ICardHost
{
    [Parameter] public string Lang { get; set; } = "en";

    /// <summary>
    /// While <c>false</c> the card is not re-rendered.
    /// </summary>
    [Parameter] public bool Visible { get; set; } = true;

    [Inject] protected DesignWorkspace Workspace { get; set; } = default!;
    [Parameter, EditorRequired] public THost Host { get; set; } = default!;
    [Parameter, EditorRequired] public SpeakerProject Design { get; set; } = default!;

    /// <summary>
    /// A hidden card stays in the render tree and keeps its state; only re-rendering is suppressed.
    /// </summary>
    protected override bool ShouldRender() => Visible;

    /// <summary>
    /// Implementing IHandleEvent replaces ComponentBase's automatic re-render after an event. The
    /// host alone decides what runs and what re-renders.
    /// </summary>
    Task IHandleEvent.HandleEventAsync(Microsoft.AspNetCore.Components.EventCallbackWorkItem callback, object? arg)
        => Host.HandleCardEventAsync(callback, arg);

    protected string T(string key, params object[] args) => Translations.Get(Lang, key, args);
}
