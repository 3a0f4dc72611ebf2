/*
 * Shows every tool from the injected AiToolRegistry as a card with its name, description and a
 * table of its parameters, and builds the whole render tree by hand in C#. OnInitialized reads the
 * registry once and turns each AIFunction into a ToolInfo, using reflection over the function's
 * underlying method to list its parameters. Clicking a card header toggles `_expandedTool`, which
 * both the click handler and BuildRenderTree read, so at most one card is open at a time. The open
 * card also hosts a ToolInvocationLog for that tool.
 */
using System.ComponentModel;
using System.Reflection;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.AI;
using EvraNix.Ide.Chat.Tools;
using MudBlazor;

namespace EvraNix.Ide.Blazor.Chat;

public class AiToolsList : ComponentBase
{
    private const string ToolsIcon = "<path clip-rule=\"evenodd\" d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M22.7 19l-9.1-9.1c.9-2.3.4-5-1.5-6.9-2-2-5-2.4-7.4-1.3L9 6 6 9 1.6 4.7C.4 7.1.9 10.1 2.9 12.1c1.9 1.9 4.6 2.4 6.9 1.5l9.1 9.1c.4.4 1 .4 1.4 0l2.3-2.3c.5-.4.5-1.1.1-1.4z\"/>";
    private const string ExpandedIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M16.59 8.59L12 13.17 7.41 8.59 6 10l6 6 6-6z\"/>";
    private const string CollapsedIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M10 6L8.59 7.41 13.17 12l-4.58 4.59L10 18l6-6z\"/>";

    /// <summary>
    /// The registry must be in dependency injection before this component is created, because
    /// OnInitialized calls it at once.
    /// </summary>
    [Inject]
    private AiToolRegistry ToolRegistry { get; set; } = null!;

    /// <summary>
    /// Empty until OnInitialized fills it. OnInitialized runs before the first render, so the title
    /// count is already correct on that render.
    /// </summary>
    private List<ToolInfo> _tools = new();
    /// <summary>
    /// Holds the name of the one open tool, or null when every card is closed. Cards are matched by
    /// name, so two tools with the same name would open and close together.
    /// </summary>
    private string? _expandedTool = null;

    /// <summary>
    /// Each sequence number is a fixed constant for one place in the tree, and the loop reuses 18
    /// through 80 on every pass. No key is set, so the diff matches tool cards by their position in
    /// `_tools`.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudPaper>(0);
        builder.AddComponentParameter(1, "Elevation", 1);
        builder.AddComponentParameter(2, "Class", "pa-4");
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(paper =>
        {
            paper.OpenComponent<MudStack>(4);
            paper.AddComponentParameter(5, "Spacing", 4);
            paper.AddComponentParameter(6, "ChildContent", (RenderFragment)(stack =>
            {
                stack.OpenComponent<MudText>(7);
                stack.AddComponentParameter(8, "Typo", Typo.h6);
                stack.AddComponentParameter(9, "ChildContent", (RenderFragment)(title =>
                {
                    title.OpenComponent<MudIcon>(10);
                    title.AddComponentParameter(11, "Icon", ToolsIcon);
                    title.AddComponentParameter(12, "Class", "mr-2");
                    title.CloseComponent();
                    // The whitespace strings only reproduce the spacing of the markup and render
                    // no visible content.
                    title.AddMarkupContent(13, "\n            AI Tools (");
                    title.AddContent(14, _tools.Count);
                    title.AddMarkupContent(15, ")\n        ");
                }));
                stack.CloseComponent();
                stack.AddMarkupContent(16, "\n\n        ");
                stack.OpenComponent<MudDivider>(17);
                stack.CloseComponent();

                // Each pass declares a new `tool`, so the click handler and the child fragments
                // each capture their own tool rather than the last one.
                foreach (var tool in _tools)
                {
                    stack.OpenComponent<MudPaper>(18);
                    stack.AddComponentParameter(19, "Elevation", 0);
                    stack.AddComponentParameter(20, "Outlined", true);
                    stack.AddComponentParameter(21, "Class", "pa-3");
                    stack.AddComponentParameter(22, "ChildContent", (RenderFragment)(card =>
                    {
                        card.OpenComponent<MudStack>(23);
                        card.AddComponentParameter(24, "Spacing", 1);
                        card.AddComponentParameter(25, "ChildContent", (RenderFragment)(content =>
                        {
                            content.OpenElement(26, "div");
                            content.AddAttribute(27, "style", "display: flex; align-items: center; cursor: pointer;");
                            // Creating the callback with `this` as its receiver makes the
                            // component re-render after a click, which is how a toggle becomes
                            // visible.
                            content.AddAttribute(28, "onclick",
                                EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleTool(tool.Function.Name)));
                            content.OpenComponent<MudIcon>(29);
                            // Only the card whose name equals `_expandedTool` gets the open icon,
                            // and every other card gets the closed one.
                            content.AddComponentParameter(30, "Icon", _expandedTool == tool.Function.Name ? ExpandedIcon : CollapsedIcon);
                            content.AddComponentParameter(31, "Size", Size.Small);
                            content.AddComponentParameter(32, "Class", "mr-1");
                            content.CloseComponent();
                            content.AddMarkupContent(33, "\n                        ");
                            content.OpenComponent<MudText>(34);
                            content.AddComponentParameter(35, "Typo", Typo.subtitle1);
                            content.AddComponentParameter(36, "Style", "font-family: monospace; font-weight: 600;");
                            content.AddComponentParameter(37, "ChildContent", (RenderFragment)(name =>
                            {
                                name.AddContent(38, tool.Function.Name);
                            }));
                            content.CloseComponent();
                            content.CloseElement();
                            content.AddMarkupContent(39, "\n\n                    ");

                            content.OpenComponent<MudText>(40);
                            content.AddComponentParameter(41, "Typo", Typo.body2);
                            content.AddComponentParameter(42, "Style", "opacity: 0.7;");
                            content.AddComponentParameter(43, "ChildContent", (RenderFragment)(description =>
                            {
                                description.AddContent(44, tool.Function.Description);
                            }));
                            content.CloseComponent();

                            // CancellationToken parameters have already been filtered out, so a
                            // tool that takes only a token shows no table at all.
                            if (tool.Parameters.Count > 0)
                            {
                                content.OpenComponent<MudSimpleTable>(45);
                                content.AddComponentParameter(46, "Dense", true);
                                content.AddComponentParameter(47, "Hover", true);
                                content.AddComponentParameter(48, "Class", "mt-2");
                                content.AddComponentParameter(49, "Style", "font-size: 0.85em;");
                                content.AddComponentParameter(50, "ChildContent", (RenderFragment)(table =>
                                {
                                    // The header row is fixed raw markup. Only the body rows
                                    // depend on the parameters.
                                    table.AddMarkupContent(51, "<thead><tr><th style=\"width: 25%;\">Parameter</th>\n                                    <th style=\"width: 20%;\">Type</th>\n                                    <th>Description</th></tr></thead>\n                            ");
                                    table.OpenElement(52, "tbody");
                                    foreach (var parameter in tool.Parameters)
                                    {
                                        table.OpenElement(53, "tr");

                                        table.OpenElement(54, "td");
                                        table.OpenElement(55, "code");
                                        table.AddContent(56, parameter.Name);
                                        table.CloseElement();
                                        // Parameters without a default value get a red " *" after
                                        // their name to mark them as required.
                                        if (!parameter.IsOptional)
                                        {
                                            table.OpenComponent<MudText>(57);
                                            table.AddComponentParameter(58, "Typo", Typo.button);
                                            table.AddComponentParameter(59, "Color", Color.Error);
                                            table.AddComponentParameter(60, "Style", "display: inline;");
                                            table.AddComponentParameter(61, "ChildContent", (RenderFragment)(required =>
                                            {
                                                required.AddContent(62, " *");
                                            }));
                                            table.CloseComponent();
                                        }
                                        table.CloseElement();
                                        table.AddMarkupContent(63, "\n                                        ");

                                        table.OpenElement(64, "td");
                                        table.OpenElement(65, "code");
                                        table.AddContent(66, FormatType(parameter.Type));
                                        table.CloseElement();
                                        table.CloseElement();
                                        table.AddMarkupContent(67, "\n                                        ");

                                        table.OpenElement(68, "td");
                                        // Description is null when the parameter has no
                                        // DescriptionAttribute, and the cell is then left empty.
                                        table.AddContent(69, parameter.Description);
                                        table.CloseElement();

                                        table.CloseElement();
                                    }
                                    table.CloseElement();
                                }));
                                content.CloseComponent();
                            }

                            // The divider, heading and log exist only while this card is open. On
                            // collapse they leave the tree, so the log component is created afresh
                            // on each expand.
                            if (_expandedTool == tool.Function.Name)
                            {
                                content.OpenComponent<MudDivider>(70);
                                content.AddComponentParameter(71, "Class", "my-2");
                                content.CloseComponent();
                                content.AddMarkupContent(72, "\n                        ");
                                content.OpenComponent<MudText>(73);
                                content.AddComponentParameter(74, "Typo", Typo.subtitle2);
                                content.AddComponentParameter(75, "Class", "mb-1");
                                content.AddComponentParameter(76, "ChildContent", (RenderFragment)(history =>
                                {
                                    history.AddContent(77, "Invocation History");
                                }));
                                content.CloseComponent();
                                content.AddMarkupContent(78, "\n                        ");
                                content.OpenComponent<ToolInvocationLog>(79);
                                content.AddComponentParameter(80, "Tool", tool.Function.Name);
                                content.CloseComponent();
                            }
                        }));
                        card.CloseComponent();
                    }));
                    stack.CloseComponent();
                }
            }));
            paper.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Runs once for the component's lifetime, so tools added to the registry later appear only
    /// when a new instance of this component is created.
    /// </summary>
    protected override void OnInitialized()
    {
        var functions = ToolRegistry.GetFunctionMetadata();

        _tools = functions.Select(f => new ToolInfo(f, GetParameters(f)))
            .ToList();
    }

    /// <summary>
    /// Example: with "a" open, a click on "b" opens "b" and closes "a"; a second click on "b" sets
    /// null and closes every card.
    /// </summary>
    private void ToggleTool(string toolName)
    {
        _expandedTool = _expandedTool == toolName ? null : toolName;
    }

    /// <summary>
    /// Reads the parameters through reflection on UnderlyingMethod. When there is no underlying
    /// method the card lists no parameters, and so shows no table.
    /// </summary>
    private static IReadOnlyList<ParamInfo> GetParameters(AIFunction function)
    {
        var method = function.UnderlyingMethod;
        if (method == null) return Array.Empty<ParamInfo>();

        // Order follows the method signature. A parameter with no name shows as "?", and
        // IsOptional is true when the parameter has a default value.
        return method.GetParameters()
            .Where(p => p.ParameterType != typeof(CancellationToken))
            .Select(p => new ParamInfo(
                p.Name ?? "?",
                p.ParameterType,
                p.GetCustomAttribute<DescriptionAttribute>()?.Description,
                p.IsOptional
            ))
            .ToList();
    }

    /// <summary>
    /// Gives C# keywords for four common types only. Every other type shows its bare CLR name: long
    /// shows as "Int64", and generic types keep their arity suffix, so List&lt;string&gt; shows as
    /// "List`1" and int? as "Nullable`1".
    /// </summary>
    private static string FormatType(Type type)
    {
        if (type == typeof(string)) return "string";
        if (type == typeof(int)) return "int";
        if (type == typeof(bool)) return "bool";
        if (type == typeof(double)) return "double";
        return type.Name;
    }

    /// <summary>
    /// Pairs a function with its parameter list, which is computed once so rendering never repeats
    /// the reflection.
    /// </summary>
    private record ToolInfo(AIFunction Function, IReadOnlyList<ParamInfo> Parameters);
    private record ParamInfo(string Name, Type Type, string? Description, bool IsOptional);
}
