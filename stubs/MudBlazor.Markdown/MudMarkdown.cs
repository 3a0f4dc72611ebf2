// Stand-in for the MudBlazor.Markdown package, which no registry here serves:
// renders markdown to HTML with Markdig; headings get ids (auto identifiers), raw HTML is not passed through.
using Markdig;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.DependencyInjection;

namespace MudBlazor;

public class MudMarkdown : ComponentBase
{
    [Parameter] public string? Value { get; set; }

    [Inject] private MarkdownPipeline Pipeline { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "mud-markdown");
        builder.AddMarkupContent(2, Markdown.ToHtml(Value ?? string.Empty, Pipeline));
        builder.CloseElement();
    }
}

public static class MudMarkdownServiceCollectionExtensions
{
    public static IServiceCollection AddMudMarkdownServices(this IServiceCollection services) =>
        services.AddSingleton(new MarkdownPipelineBuilder().UseAdvancedExtensions().DisableHtml().Build());
}
