using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using EvraNix.Ide.Blazor;
using EvraNix.Ide.Blazor.Components.Video;
using EvraNix.Ide.Blazor.Components.Features;
using EvraNix.Ide.Blazor.Components.Features.Restore;
using EvraNix.Ide.Blazor.Agents;
using EvraNix.Ide.Blazor.Pages;
using EvraNix.Ide.Blazor.Shared;
using EvraNix.Ide.Blazor.Help;

namespace EvraNix.Ide.Blazor.Help;
#nullable disable
partial class HelpContentViewer : Microsoft.AspNetCore.Components.ComponentBase
{
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", RootClass);
        __builder.AddMarkupContent(2, "\n    ");
        __builder.OpenComponent<MudBlazor.MudStack>(3);
        __builder.AddComponentParameter(4, "Row", true);
        __builder.AddComponentParameter(5, "AlignItems", AlignItems.Center);
        __builder.AddComponentParameter(6, "Spacing", 1);
        __builder.AddComponentParameter(7, "Class", "mb-2");
        __builder.AddAttribute(8, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            __builder2.OpenComponent<MudBlazor.MudIconButton>(9);
            __builder2.AddComponentParameter(10, "Icon", global::MudBlazor.Icons.Material.Filled.ArrowBack);
            __builder2.AddComponentParameter(11, "Color", global::MudBlazor.Color.Default);
            __builder2.AddComponentParameter(12, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, _ => GoBack()));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(13, "\n        ");
            __builder2.OpenComponent<MudBlazor.MudText>(14);
            __builder2.AddComponentParameter(15, "Typo", global::MudBlazor.Typo.subtitle1);
            __builder2.AddAttribute(16, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                __builder3.AddContent(17, SymbolName);
            }
            ));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(18, "\n        ");
            __builder2.OpenComponent<MudBlazor.MudChip<object>>(19);
            __builder2.AddComponentParameter(20, "Size", global::MudBlazor.Size.Small);
            __builder2.AddComponentParameter(21, "Variant", global::MudBlazor.Variant.Outlined);
            __builder2.AddComponentParameter(22, "Color", global::MudBlazor.Color.Info);
            __builder2.AddAttribute(23, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                __builder3.AddContent(24, "Reference");
            }
            ));
            __builder2.CloseComponent();
        }
        ));
        __builder.CloseComponent();
        __builder.AddMarkupContent(25, "\n\n    ");
        __builder.OpenComponent<MudBlazor.MudMarkdown>(26);
        __builder.AddComponentParameter(27, "Value", HelpMarkdown);
        __builder.CloseComponent();
        __builder.AddMarkupContent(29, "\n</div>");
        __builder.CloseElement();
    }
}
