using Microsoft.AspNetCore.Components;

namespace EvraNix.Ide.Blazor.Chat;

/// <summary>
/// A chat message bubble component.
/// </summary>
public partial class MessageBubble : ComponentBase
{
    /// <summary>
    /// The message sender.
    /// </summary>
    [Parameter, EditorRequired]
    public string Sender { get; set; } = "";

    /// <summary>
    /// The message content (supports markdown).
    /// </summary>
    [Parameter, EditorRequired]
    public string Content { get; set; } = "";

    /// <summary>
    /// The message timestamp.
    /// </summary>
    [Parameter, EditorRequired]
    public DateTimeOffset Timestamp { get; set; }

    /// <summary>
    /// Whether this is an outgoing (sent by current user) message.
    /// </summary>
    [Parameter]
    public bool IsOutgoing { get; set; }

    /// <summary>
    /// Whether to show avatars.
    /// </summary>
    [Parameter]
    public bool ShowAvatars { get; set; } = true;

    /// <summary>
    /// Whether this message is currently being streamed (partial).
    /// </summary>
    [Parameter]
    public bool IsStreaming { get; set; }

    /// <summary>
    /// Whether this message failed to send or generate.
    /// </summary>
    [Parameter]
    public bool IsFailed { get; set; }

    /// <summary>
    /// Error message if IsFailed is true.
    /// </summary>
    [Parameter]
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Gets the display name (removes "human:" prefix).
    /// </summary>
    private string DisplayName =>
        Sender.StartsWith("human:", StringComparison.OrdinalIgnoreCase)
            ? Sender[6..]
            : Sender;

    /// <summary>
    /// Gets the initials for the avatar.
    /// </summary>
    private string Initials
    {
        // Takes the first two characters of the display name, uppercased. For example,
        // "human:alice" gives "alice", which gives "AL".
        get
        {
            // The "human:" prefix is matched case-insensitively, so "Human:bob" gives "BO".
            var name = DisplayName;
            // Names shorter than two characters are returned whole, so an empty sender gives an
            // empty string and never an out-of-range slice.
            if (name.Length < 2)
                return name.ToUpperInvariant();
            return name[..2].ToUpperInvariant();
        }
    }
}
