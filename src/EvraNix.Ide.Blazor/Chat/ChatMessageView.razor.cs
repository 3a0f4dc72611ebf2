/*
 * Renders one chat message. Tool-invocation messages go to ToolInvocationBubble, and every other
 * message goes to MessageBubble with a sender label, a direction flag and status flags. The
 * Message parameter is copied into a field in OnParametersSet, and BuildRenderTree reads only that
 * field.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using EvraNix.Ide.Chat;

namespace EvraNix.Ide.Blazor.Chat;

public class ChatMessageView : ComponentBase
{
    [Parameter, EditorRequired]
    public ChatMessage Message { get; set; } = null!;

    /// <summary>
    /// Null until parameters are first set, and BuildRenderTree renders nothing while it is null.
    /// </summary>
    private ChatMessage? _message;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (_message is null) return;

        if (_message.Kind == ChatMessageKind.ToolInvocation)
        {
            builder.OpenComponent<ToolInvocationBubble>(0);
            builder.AddComponentParameter(1, "Message", _message);
            builder.CloseComponent();
            return;
        }

        // Every role except User is labelled "AI" and shown as incoming.
        var isUser = _message.Role == ChatMessageRole.User;

        builder.OpenComponent<MessageBubble>(2);
        builder.AddComponentParameter(3, "Sender", isUser ? "You" : "AI");
        builder.AddComponentParameter(4, "Content", _message.Content);
        // The offset comes from the timestamp's DateTimeKind: Utc gives a zero offset, and Local
        // or Unspecified gives the machine's local offset.
        builder.AddComponentParameter(5, "Timestamp", new DateTimeOffset(_message.Timestamp));
        builder.AddComponentParameter(6, "IsOutgoing", isUser);
        // Each status maps to at most one flag, so a message is never shown as both streaming and
        // failed.
        builder.AddComponentParameter(7, "IsStreaming", _message.Status == ChatMessageStatus.Streaming);
        builder.AddComponentParameter(8, "IsFailed", _message.Status == ChatMessageStatus.Failed);
        builder.AddComponentParameter(9, "ErrorMessage", _message.ErrorMessage);
        builder.CloseComponent();
    }

    protected override void OnParametersSet()
    {
        _message = Message;
    }
}
