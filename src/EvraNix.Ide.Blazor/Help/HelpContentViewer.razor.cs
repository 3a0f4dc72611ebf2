/*
 * Shows help for one symbol: a header row with a back button and the symbol name, then either the
 * markdown help inside a paper or a warning when no markdown was supplied. After each render it
 * may scroll a heading into view through JavaScript interop. It remembers the last anchor it
 * scrolled to, so the same anchor is not scrolled to again on later renders.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MudBlazor;

namespace EvraNix.Ide.Blazor.Help;

public class HelpContentViewer : ComponentBase
{
    [Parameter] public string? HelpMarkdown { get; set; }
    [Parameter] public string? ScrollToAnchor { get; set; }
    [Parameter] public string SymbolName { get; set; } = string.Empty;
    [Parameter] public EventCallback OnBackClicked { get; set; }

    [Inject] private IJSRuntime JSRuntime { get; set; } = null!;

    /// <summary>
    /// Holds the anchor already scrolled to. It is never reset to null, so if ScrollToAnchor goes
    /// to null and then back to the same value, no second scroll happens.
    /// </summary>
    private string? _lastScrolledAnchor;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "d-flex align-center gap-2 mb-4");
        builder.OpenComponent<MudIconButton>(2);
        builder.AddComponentParameter(3, "Icon", Icons.Material.Filled.ArrowBack);
        builder.AddComponentParameter(4, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnBackClicked.InvokeAsync()));
        builder.AddComponentParameter(5, "Variant", Variant.Text);
        builder.AddComponentParameter(6, "Size", Size.Medium);
        builder.CloseComponent();
        builder.OpenComponent<MudText>(7);
        builder.AddComponentParameter(8, "Typo", Typo.h5);
        builder.AddComponentParameter(9, "ChildContent", (RenderFragment)(text => text.AddContent(10, SymbolName)));
        builder.CloseComponent();
        builder.CloseElement();

        // An empty string still counts as content here. Only null falls through to the warning
        // alert, and the early return keeps the alert out of the tree.
        if (HelpMarkdown != null)
        {
            builder.OpenComponent<MudPaper>(11);
            builder.AddComponentParameter(12, "Elevation", 1);
            builder.AddComponentParameter(13, "Class", "pa-6 symbol-help-markdown");
            builder.AddComponentParameter(14, "ChildContent", (RenderFragment)(paper =>
            {
                paper.OpenComponent<MudMarkdown>(15);
                paper.AddComponentParameter(16, "Value", HelpMarkdown);
                paper.CloseComponent();
            }));
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<MudAlert>(17);
        builder.AddComponentParameter(18, "Severity", Severity.Warning);
        builder.AddComponentParameter(19, "ChildContent", (RenderFragment)(alert =>
            alert.AddContent(20, "Could not load help for this symbol.")));
        builder.CloseComponent();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (ScrollToAnchor != null && ScrollToAnchor != _lastScrolledAnchor)
        {
            // Recorded before the delay so that renders arriving during the 300 ms wait see the
            // anchor as handled and do not start a second scroll.
            _lastScrolledAnchor = ScrollToAnchor;

            // Wait a bit for markdown to fully render
            await Task.Delay(300);

            try
            {
                // Use JavaScript to scroll to the heading
                await JSRuntime.InvokeVoidAsync("eval",
                    $"document.getElementById({JsonSerializer.Serialize(ScrollToAnchor)})?.scrollIntoView({{ behavior: 'smooth', block: 'start' }})");
            }
            catch
            {
                // Ignore scroll errors
            }
        }
    }
}
