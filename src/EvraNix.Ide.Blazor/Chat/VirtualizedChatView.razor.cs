using Microsoft.AspNetCore.Components;

namespace EvraNix.Ide.Blazor.Chat;

/// <summary>
/// A chat view component.
/// </summary>
/// <typeparam name="TItem">The type of messages.</typeparam>
public partial class VirtualizedChatView<TItem> : ComponentBase
{
    /// <summary>
    /// The message items to display.
    /// </summary>
    [Parameter, EditorRequired]
    public IReadOnlyList<TItem> Items { get; set; } = Array.Empty<TItem>();

    /// <summary>
    /// Template for rendering each message.
    /// </summary>
    [Parameter, EditorRequired]
    public RenderFragment<TItem> ChildContent { get; set; } = default!;

    /// <summary>
    /// Message to display when the message list is empty.
    /// </summary>
    [Parameter]
    public string? EmptyMessage { get; set; }
}
