using EvraNix.Ide.Chat.Tools;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.AI;
using MudBlazor;

namespace EvraNix.Ide.Blazor.Chat;

public partial class AiToolsExplorer
{
    /// The chat this manual invocation is scoped to. Seeds from
    /// <see cref="EvraNix.Ide.Blazor.Chat.ChatContext"/>
    /// via a
    /// <see cref="EvraNix.Ide.Blazor.Pages.Shared.RepoContentFrame"/>
    /// 'chatId' param binding, so a chat-history pick rebinds this
    /// param (and re-inits) without remounting the component.
    [Parameter, EditorRequired] public string ChatId { get; set; } = "manual";

    [Inject] private AiToolRegistry Registry { get; set; } = null!;
    [Inject] private IDialogService Dialogs { get; set; } = null!;

    /// <summary>
    /// Opens the invoke dialog for one tool. ChatId is read on each click, so after a history pick
    /// rebinds the parameter, later invocations use the new chat.
    /// </summary>
    private async Task InvokeAsync(AIFunction fn)
    {
        var options = new DialogOptions
        {
            MaxWidth = MaxWidth.ExtraLarge,
            FullWidth = true,
            CloseOnEscapeKey = true,
            CloseButton = true
        };
        var parameters = new DialogParameters<InvokeToolDialog>
        {
            { x => x.Function, fn },
            { x => x.ChatId, ChatId }
        };
        // The dialog's result is awaited but never read, so closing it has no effect here.
        await Dialogs.ShowAsync<InvokeToolDialog>($"Invoke {fn.Name}", parameters, options);
    }
}
