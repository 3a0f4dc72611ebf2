using EvraNix.Ide.Chat;
using EvraNix.Ide.Git;
using MudBlazor;

namespace EvraNix.Ide.Blazor.Chat;

/// <summary>
/// Per-repo chat state shared between the chat pane and its sibling
/// panes. The chat pane mutates <see cref="ChatId"/> on history-pick /
/// new-chat and calls the <see cref="_onChanged"/> callback (the
/// content frame's "save layout" hook) so the new chatId survives
/// reload — alongside any pane resize the user did.
/// </summary>
public class ChatContext
{
    private readonly Action _onChanged;

    public GitRepositoryId RepositoryId { get; }
    public ChatId ChatId { get; private set; }

    public ChatContext(GitRepositoryId repositoryId, ChatId chatId, Action onChanged)
    {
        RepositoryId = repositoryId;
        ChatId = chatId;
        _onChanged = onChanged;
    }

    public void SelectChat(ChatId chatId)
    {
        // Reselecting the current chat returns early, so the save-layout hook runs only on a real
        // change.
        if (ChatId == chatId) return;
        ChatId = chatId;
        // Runs after the assignment, so the hook saves the new ChatId.
        _onChanged();
    }

    public void StartNewChat()
    {
        SelectChat(ChatId.New());
    }
}
