/*
 * Shows a table of tool invocations taken from the chat read model for the optional Tool
 * parameter. Clicking a row opens ToolInvocationDialog with that invocation's full details. The
 * list is fetched in OnParametersSet, so it is reloaded whenever the parent supplies parameters.
 * Rows show local time, a short duration, a status icon and a one-line summary of the arguments.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using EvraNix.Ide.Chat;
namespace EvraNix.Ide.Blazor.Chat;

public class ToolInvocationLog : ComponentBase
{
    [Inject] private IDialogService DialogService { get; set; } = null!;
    [Inject] private IChatReadModel ChatModel { get; set; } = null!;

    [Parameter] public string? Tool { get; set; }

    /// <summary>
    /// Initialized empty, then replaced on each parameter set with the list from the read model.
    /// </summary>
    private IReadOnlyList<ToolInvocationInfo> _invocations = Array.Empty<ToolInvocationInfo>();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // With nothing recorded, only a faded placeholder line is rendered and the table is
        // skipped.
        if (_invocations.Count == 0)
        {
            builder.OpenComponent<MudText>(0);
            builder.AddComponentParameter(1, "Typo", Typo.body2);
            builder.AddComponentParameter(2, "Style", "opacity: 0.5;");
            builder.AddAttribute(3, "ChildContent", (RenderFragment)(text => text.AddContent(4, "No invocations recorded.")));
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<MudSimpleTable>(5);
        builder.AddComponentParameter(6, "Dense", true);
        builder.AddComponentParameter(7, "Hover", true);
        builder.AddComponentParameter(8, "Style", "font-size: 0.85em;");
        builder.AddAttribute(9, "ChildContent", (RenderFragment)(table =>
        {
            table.AddMarkupContent(10, "<thead><tr><th style=\"width: 160px;\">Time</th><th style=\"width: 80px;\">Duration</th><th style=\"width: 60px;\">Status</th><th>Arguments</th></tr></thead>");
            table.OpenElement(11, "tbody");
            foreach (var inv in _invocations)
            {
                table.OpenElement(12, "tr");
                table.AddAttribute(13, "style", "cursor: pointer;");
                // The lambda captures the loop variable, which C# creates fresh for each foreach
                // iteration, so each row opens its own invocation.
                table.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowDetails(inv)));

                table.OpenElement(15, "td");
                // Converted to local time and shown as year-month-day with 24-hour time to the
                // second.
                table.AddContent(16, inv.Timestamp.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"));
                table.CloseElement();

                table.OpenElement(18, "td");
                table.AddContent(19, FormatDuration(inv.Duration));
                table.CloseElement();

                table.OpenElement(21, "td");
                // Same rule as the dialog's chips: any non-null Error, even an empty one, shows
                // the red cross.
                if (inv.Error != null)
                {
                    table.OpenComponent<MudIcon>(22);
                    table.AddComponentParameter(23, "Icon", Icons.Material.Filled.Close);
                    table.AddComponentParameter(24, "Size", Size.Small);
                    table.AddComponentParameter(25, "Color", Color.Error);
                    table.CloseComponent();
                }
                else
                {
                    table.OpenComponent<MudIcon>(26);
                    table.AddComponentParameter(27, "Icon", Icons.Material.Filled.Check);
                    table.AddComponentParameter(28, "Size", Size.Small);
                    table.AddComponentParameter(29, "Color", Color.Success);
                    table.CloseComponent();
                }
                table.CloseElement();

                table.OpenElement(31, "td");
                // Keeps each row on one line. Text past 400px is cut off with an ellipsis, on top
                // of the 50-character trimming in FormatArgs.
                table.AddAttribute(32, "style", "max-width: 400px; overflow: hidden; text-overflow: ellipsis; white-space: nowrap;");
                table.AddContent(33, FormatArgs(inv.Arguments));
                table.CloseElement();

                table.CloseElement();
            }
            table.CloseElement();
        }));
        builder.CloseComponent();
    }

    protected override void OnParametersSet()
    {
        // Tool is passed straight through, null included; the read model decides which invocations
        // it returns for it.
        _invocations = ChatModel.GetToolInvocations(Tool);
    }

    private async Task ShowDetails(ToolInvocationInfo tool)
    {
        var parameters = new DialogParameters<ToolInvocationDialog>
        {
            { x => x.Tool, tool }
        };

        var options = new DialogOptions
        {
            MaxWidth = MaxWidth.Medium,
            FullWidth = true,
            CloseOnEscapeKey = true,
            CloseButton = true
        };

        // The tool name becomes the dialog title. The options stretch the dialog to medium width
        // and let Escape or a close button dismiss it.
        await DialogService.ShowAsync<ToolInvocationDialog>(tool.ToolName, parameters, options);
    }

    /// <summary>
    /// Same thresholds as the dialog's FormatDuration, plus a dash when no duration was recorded.
    /// </summary>
    private static string FormatDuration(TimeSpan? duration)
    {
        if (duration == null)
            return "-";

        var d = duration.Value;
        if (d.TotalSeconds < 1)
            return $"{d.TotalMilliseconds:0}ms";
        if (d.TotalSeconds < 60)
            return $"{d.TotalSeconds:0.0}s";
        return $"{d.TotalMinutes:0.0}m";
    }

    /// <summary>
    /// Joins key=value pairs with commas in dictionary order, cutting any value over 50 characters
    /// to its first 50 plus "...". For example, a 60-character value keeps 50 characters and ends
    /// in "...". Null or empty arguments give a dash.
    /// </summary>
    private static string FormatArgs(IReadOnlyDictionary<string, string>? args)
    {
        if (args == null || args.Count == 0)
            return "-";

        var pairs = args.Select(kv =>
        {
            var val = kv.Value.Length > 50 ? kv.Value[..50] + "..." : kv.Value;
            return $"{kv.Key}={val}";
        });

        return string.Join(", ", pairs);
    }
}
