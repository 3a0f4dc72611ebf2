/*
 * Blazor component that renders ChildContent once per item of ItemSource, optionally filtered,
 * reversed or virtualized. It re-renders when the collection raises CollectionChanged and, with
 * AutoRefresh, when any item raises PropertyChanged. Item subscriptions are rebuilt on each
 * parameter set and each collection change, and every render works on a copy of the items taken
 * under a lock on the collection object.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web.Virtualization;

namespace EvraNix.Observable.Blazor;

/// <summary>
/// Renders ChildContent for each item of ItemSource, again whenever the collection changes
/// (and, with AutoRefresh, whenever an item raises PropertyChanged).
/// </summary>
public class ObservableForEach<T> : ComponentBase, IDisposable
{
    [Parameter] public IEnumerable<T>? ItemSource { get; set; }
    [Parameter] public RenderFragment<T>? ChildContent { get; set; }
    [Parameter] public Func<T, bool>? Filter { get; set; }
    [Parameter] public bool Reversed { get; set; }
    [Parameter] public bool AutoRefresh { get; set; }
    [Parameter] public bool Virtualize { get; set; }

    private INotifyCollectionChanged? _collection;
    private readonly List<INotifyPropertyChanged> _items = new();

    protected override void OnParametersSet()
    {
        // A new collection object moves the CollectionChanged subscription; the same object keeps
        // it.
        if (!ReferenceEquals(_collection, ItemSource))
        {
            if (_collection != null)
                _collection.CollectionChanged -= OnCollectionChanged;
            _collection = ItemSource as INotifyCollectionChanged;
            if (_collection != null)
                _collection.CollectionChanged += OnCollectionChanged;
        }
        // Runs on every parameter set, so switching AutoRefresh on or off takes effect on the next
        // parent render.
        WatchItems();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (ChildContent == null)
            return;
        // The filter runs before the reversal, so Reversed reverses only the kept items.
        var items = Snapshot().Where(i => Filter == null || Filter(i)).ToList();
        if (Reversed)
            items.Reverse();
        if (Virtualize)
        {
            builder.OpenComponent<Virtualize<T>>(0);
            // The copied list is handed to Virtualize, which renders only the visible part of it.
            builder.AddComponentParameter(1, nameof(Virtualize<T>.Items), items);
            builder.AddComponentParameter(2, nameof(Virtualize<T>.ChildContent), ChildContent);
            builder.CloseComponent();
            return;
        }
        foreach (var item in items)
            builder.AddContent(3, ChildContent(item));
    }

    private List<T> Snapshot()
    {
        if (ItemSource == null)
            return [];
        // Locks on the collection object itself, so a copy is consistent only when writers take
        // the same lock while changing it.
        lock (ItemSource)
            return ItemSource.ToList();
    }

    /// <summary>
    /// Drops every item subscription first and, with AutoRefresh, subscribes to the current items,
    /// so items removed from the collection stop triggering renders.
    /// </summary>
    private void WatchItems()
    {
        foreach (var item in _items)
            item.PropertyChanged -= OnItemChanged;
        _items.Clear();
        if (!AutoRefresh)
            return;
        _items.AddRange(Snapshot().OfType<INotifyPropertyChanged>());
        foreach (var item in _items)
            item.PropertyChanged += OnItemChanged;
    }

    /// <summary>
    /// Item subscriptions are refreshed before the render so items added by this change are watched
    /// from now on.
    /// </summary>
    private void OnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e) => _ = InvokeAsync(() =>
    {
        WatchItems();
        StateHasChanged();
    });

    private void OnItemChanged(object? sender, PropertyChangedEventArgs e) => _ = InvokeAsync(StateHasChanged);

    public void Dispose()
    {
        if (_collection != null)
            _collection.CollectionChanged -= OnCollectionChanged;
        foreach (var item in _items)
            item.PropertyChanged -= OnItemChanged;
    }
}
