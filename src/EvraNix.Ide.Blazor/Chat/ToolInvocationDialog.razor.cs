/*
 * Builds a MudBlazor dialog describing one tool invocation, which ToolInvocationLog opens with the
 * Tool parameter set. The title row shows the tool name, a duration chip when a duration is known,
 * and a Failed or OK chip. The body shows an arguments table when there are arguments, then the
 * error or, failing that, the result in a scrollable preformatted block. The Close button closes
 * the dialog through the instance MudBlazor cascades to dialog content, so the component depends
 * on being shown through the dialog service.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using EvraNix.Ide.Chat;
namespace EvraNix.Ide.Blazor.Chat;

public class ToolInvocationDialog : ComponentBase
{
    /// <summary>
    /// Shared by the error and result blocks. It caps the height at 400px with scrolling and wraps
    /// long lines, breaking anywhere, so long output stays inside the dialog.
    /// </summary>
    private const string PreStyle = "max-height: 400px; overflow: auto; background: var(--mud-palette-background-gray); padding: 12px; border-radius: 4px; white-space: pre-wrap; word-break: break-all; font-size: 0.85em;";

    [CascadingParameter] MudBlazor.IMudDialogInstance MudDialog { get; set; } = null!;
    [Parameter, EditorRequired] public ToolInvocationInfo Tool { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudBlazor.MudDialog>(0);
        builder.AddAttribute(1, "TitleContent", (RenderFragment)(title =>
        {
            title.OpenComponent<MudStack>(2);
            title.AddComponentParameter(3, "Row", true);
            title.AddComponentParameter(4, "AlignItems", AlignItems.Center);
            title.AddComponentParameter(5, "Spacing", 2);
            title.AddAttribute(6, "ChildContent", (RenderFragment)(row =>
            {
                row.OpenComponent<MudIcon>(7);
                row.AddComponentParameter(8, "Icon", Icons.Material.Filled.Build);
                row.CloseComponent();

                row.OpenComponent<MudText>(10);
                row.AddComponentParameter(11, "Typo", Typo.h6);
                row.AddAttribute(12, "ChildContent", (RenderFragment)(text => text.AddContent(13, Tool.ToolName)));
                row.CloseComponent();

                // Duration is optional; with no value the chip is left out rather than shown
                // empty.
                if (Tool.Duration.HasValue)
                {
                    row.OpenComponent<MudChip<string>>(14);
                    row.AddComponentParameter(15, "Size", Size.Small);
                    row.AddComponentParameter(16, "Variant", Variant.Outlined);
                    row.AddAttribute(17, "ChildContent", (RenderFragment)(chip => chip.AddContent(18, FormatDuration(Tool.Duration.Value))));
                    row.CloseComponent();
                }

                // Status depends only on whether Error is null, so even an empty error string
                // shows Failed.
                if (Tool.Error != null)
                {
                    row.OpenComponent<MudChip<string>>(19);
                    row.AddComponentParameter(20, "Size", Size.Small);
                    row.AddComponentParameter(21, "Color", Color.Error);
                    row.AddAttribute(22, "ChildContent", (RenderFragment)(chip => chip.AddContent(23, "Failed")));
                    row.CloseComponent();
                }
                else
                {
                    row.OpenComponent<MudChip<string>>(24);
                    row.AddComponentParameter(25, "Size", Size.Small);
                    row.AddComponentParameter(26, "Color", Color.Success);
                    row.AddAttribute(27, "ChildContent", (RenderFragment)(chip => chip.AddContent(28, "OK")));
                    row.CloseComponent();
                }
            }));
            title.CloseComponent();
        }));

        builder.AddAttribute(29, "DialogContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MudStack>(30);
            content.AddComponentParameter(31, "Spacing", 3);
            content.AddAttribute(32, "ChildContent", (RenderFragment)(stack =>
            {
                var args = Tool.Arguments;
                // Null or empty arguments skip both the heading and the table.
                if (args != null && args.Count > 0)
                {
                    stack.OpenComponent<MudText>(33);
                    stack.AddComponentParameter(34, "Typo", Typo.subtitle2);
                    stack.AddAttribute(35, "ChildContent", (RenderFragment)(text => text.AddContent(36, "Arguments")));
                    stack.CloseComponent();

                    stack.OpenComponent<MudSimpleTable>(38);
                    stack.AddComponentParameter(39, "Dense", true);
                    stack.AddComponentParameter(40, "Hover", true);
                    stack.AddComponentParameter(41, "Bordered", true);
                    stack.AddComponentParameter(42, "Style", "overflow-x: auto;");
                    stack.AddAttribute(43, "ChildContent", (RenderFragment)(table =>
                    {
                        // The header is fixed markup. Keys and values below go through AddContent,
                        // so they are rendered as text and any HTML in them is not interpreted.
                        table.AddMarkupContent(44, "<thead><tr><th style=\"width: 30%;\">Key</th><th>Value</th></tr></thead>");
                        table.OpenElement(45, "tbody");
                        // Rows follow the dictionary's enumeration order and carry no keys, so the
                        // renderer matches them by position between renders. Every iteration
                        // reuses the same sequence numbers.
                        foreach (var pair in args)
                        {
                            table.OpenElement(46, "tr");
                            table.OpenElement(47, "td");
                            table.OpenElement(48, "code");
                            table.AddContent(49, pair.Key);
                            table.CloseElement();
                            table.CloseElement();
                            table.OpenElement(51, "td");
                            table.AddAttribute(52, "style", "max-width: 400px; overflow-wrap: break-word; word-break: break-all;");
                            table.OpenElement(53, "code");
                            table.AddContent(54, pair.Value);
                            table.CloseElement();
                            table.CloseElement();
                            table.CloseElement();
                        }
                        table.CloseElement();
                    }));
                    stack.CloseComponent();
                }

                // Error wins over Result: when both are set, only the error is shown. When neither
                // is set, the body holds at most the arguments table.
                if (Tool.Error != null)
                {
                    stack.OpenComponent<MudText>(55);
                    stack.AddComponentParameter(56, "Typo", Typo.subtitle2);
                    stack.AddComponentParameter(57, "Color", Color.Error);
                    stack.AddAttribute(58, "ChildContent", (RenderFragment)(text => text.AddContent(59, "Error")));
                    stack.CloseComponent();

                    stack.OpenElement(61, "pre");
                    stack.AddAttribute(62, "style", PreStyle);
                    stack.AddContent(63, Tool.Error);
                    stack.CloseElement();
                }
                else if (Tool.Result != null)
                {
                    stack.OpenComponent<MudText>(64);
                    stack.AddComponentParameter(65, "Typo", Typo.subtitle2);
                    stack.AddAttribute(66, "ChildContent", (RenderFragment)(text => text.AddContent(67, "Result")));
                    stack.CloseComponent();

                    stack.OpenElement(69, "pre");
                    stack.AddAttribute(70, "style", PreStyle);
                    stack.AddContent(71, Tool.Result);
                    stack.CloseElement();
                }
            }));
            content.CloseComponent();
        }));

        builder.AddAttribute(72, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(73);
            actions.AddComponentParameter(74, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
            actions.AddAttribute(75, "ChildContent", (RenderFragment)(button => button.AddContent(76, "Close")));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Closes through the cascaded dialog instance. ShowDetails in ToolInvocationLog awaits only
    /// the opening of the dialog, not its result.
    /// </summary>
    private void Close() => MudDialog.Close();

    /// <summary>
    /// Picks a unit by size: under one second, whole milliseconds (0.25s gives 250ms); under a
    /// minute, seconds to one decimal (12.34s gives 12.3s); otherwise minutes to one decimal (90s
    /// gives 1.5m). Rounding happens after the unit is chosen, so 0.9996s shows as 1000ms and
    /// 59.96s as 60.0s.
    /// </summary>
    private static string FormatDuration(TimeSpan duration)
    {
        if (duration.TotalSeconds < 1)
            return $"{duration.TotalMilliseconds:0}ms";
        if (duration.TotalSeconds < 60)
            return $"{duration.TotalSeconds:0.0}s";
        return $"{duration.TotalMinutes:0.0}m";
    }
}
