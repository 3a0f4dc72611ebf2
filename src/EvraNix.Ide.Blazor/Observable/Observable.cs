/*
 * Blazor component that renders its child content with Source as the argument and renders again
 * whenever Source raises PropertyChanged. It keeps at most one subscription, moves it when a
 * different Source object arrives, and removes it on dispose so the source does not keep the
 * component alive.
 */
using System.ComponentModel;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace EvraNix.Observable.Blazor;

/// <summary>Renders its content again whenever its <see cref="Source"/> raises PropertyChanged.</summary>
public class Observable<T> : ComponentBase, IDisposable
{
    [Parameter] public T Source { get; set; } = default!;
    [Parameter] public RenderFragment<T>? ChildContent { get; set; }

    private INotifyPropertyChanged? _subscribed;

    protected override void OnParametersSet()
    {
        // Same object as last time: the subscription is kept, so re-rendering the parent does not
        // stack handlers.
        if (ReferenceEquals(_subscribed, Source))
            return;
        Unsubscribe();
        // A Source that does not implement INotifyPropertyChanged still renders, but nothing
        // refreshes it later.
        _subscribed = Source as INotifyPropertyChanged;
        if (_subscribed != null)
            _subscribed.PropertyChanged += OnPropertyChanged;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (ChildContent != null)
            builder.AddContent(0, ChildContent(Source));
    }

    /// <summary>
    /// Change events may be raised off the renderer's thread, so the re-render is marshalled
    /// through InvokeAsync and the returned task is discarded.
    /// </summary>
    private void OnPropertyChanged(object? sender, PropertyChangedEventArgs e) => _ = InvokeAsync(StateHasChanged);

    private void Unsubscribe()
    {
        if (_subscribed != null)
            _subscribed.PropertyChanged -= OnPropertyChanged;
    }

    public void Dispose() => Unsubscribe();
}
