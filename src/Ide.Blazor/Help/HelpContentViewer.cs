using MudBlazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace EvraNix.Ide.Blazor.Help;
partial class HelpContentViewer
{
    [Parameter]
    public string? SymbolName { get; set; }

    [Parameter]
    public string? HelpMarkdown { get; set; }

    [Parameter]
    public EventCallback OnBackClicked { get; set; }

    private void GoBack()
    {
        if(OnBackClicked.HasDelegate)
            OnBackClicked.InvokeAsync();
    }
}
