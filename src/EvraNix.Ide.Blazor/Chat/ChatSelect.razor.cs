/*
 * A drop-down that lists the chat sessions of the context's repository and switches the
 * ChatContext to the chosen one. OnParametersSet fetches the repository's observable session
 * collection from ChatReadModel. ObservableForEach renders one item per session in reverse
 * collection order. The selected value is read from Context.ChatId, and a choice is handed to
 * Context.SelectChat.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using EvraNix.Ide.Chat;
using EvraNix.Observable;
using EvraNix.Observable.Blazor;
using MudBlazor;

namespace EvraNix.Ide.Blazor.Chat;

public class ChatSelect : ComponentBase
{
    [Inject] private ChatReadModel ChatModel { get; set; } = null!;

    [CascadingParameter] public ChatContext Context { get; set; } = null!;

    /// <summary>
    /// Starts empty and is replaced by the read model's collection in OnParametersSet.
    /// </summary>
    private ObservableCollection<ChatSession> _repositorySessions = new();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudSelect<ChatId>>(0);
        builder.AddComponentParameter(1, "Value", Context.ChatId);
        builder.AddComponentParameter(2, "ValueChanged", EventCallback.Factory.Create<ChatId>(this, OnChatSelected));
        builder.AddComponentParameter(3, "Dense", true);
        builder.AddComponentParameter(4, "Margin", Margin.Dense);
        builder.AddComponentParameter(5, "Style", "min-width: 200px; max-width: 300px;");
        builder.AddComponentParameter(6, "AnchorOrigin", Origin.BottomLeft);
        // Labels the current value; falls back to "New Chat" when no session is found or its
        // DisplayName is null.
        builder.AddComponentParameter(7, "ToStringFunc",
            new Func<ChatId, string>(id => ChatModel.GetSession(id)?.DisplayName ?? "New Chat"));
        builder.AddAttribute(8, "ChildContent", (RenderFragment)(items =>
        {
            items.OpenComponent<ObservableForEach<ChatSession>>(9);
            items.AddComponentParameter(10, "ItemSource", _repositorySessions);
            items.AddComponentParameter(11, "Reversed", true);
            items.AddComponentParameter(12, "ChildContent", (RenderFragment<ChatSession>)(session => item =>
            {
                item.OpenComponent<MudSelectItem<ChatId>>(13);
                item.AddComponentParameter(14, "Value", session.ChatId);
                item.AddComponentParameter(15, "ChildContent", (RenderFragment)(label =>
                {
                    label.AddContent(16, session.DisplayName);
                }));
                item.CloseComponent();
            }));
            items.CloseComponent();
        }));
        builder.CloseComponent();
    }

    protected override void OnParametersSet()
    {
        // Re-fetched on each parameter update, so a change of repository swaps the whole list.
        _repositorySessions = ChatModel.GetSessionsForRepository(Context.RepositoryId);
    }

    private void OnChatSelected(ChatId selectedChatId)
    {
        // No local value is stored; the displayed selection follows Context.ChatId when the
        // context re-renders this component.
        Context.SelectChat(selectedChatId);
    }
}
