/*
 * Renders a chat message's tool calls as a compact, clickable status chip. `BuildRenderTree` reads
 * the message copied in `OnParametersSet` and picks a branch from `ToolCount`. A count of one
 * gives a single chip for that tool, while every other count gives an "N tools used" chip whose
 * click toggles a popover listing each call. Clicking the single chip or any list item goes
 * through `ShowToolDetails`, which closes the popover and opens a `ToolInvocationDialog` for that
 * call. `FormatDuration` turns each optional duration into a short ms, seconds or minutes label.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using EvraNix.Ide.Chat;

namespace EvraNix.Ide.Blazor.Chat;

/// <summary>
/// Displays a tool invocation indicator.
/// - Single tool: Shows as MudChip with a checkmark when it succeeded, or an error mark when it failed.
/// - Multiple tools: Shows compact "N tools used" summary with popover on click.
/// </summary>
public class ToolInvocationBubble : ComponentBase
{
    /// <summary>
    /// Inline SVG path markup handed to MudBlazor as icon content; `ToolIcon` leads both chips,
    /// while the other three mark per-call and aggregate outcomes.
    /// </summary>
    private const string ToolIcon = "<path clip-rule=\"evenodd\" d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M22.7 19l-9.1-9.1c.9-2.3.4-5-1.5-6.9-2-2-5-2.4-7.4-1.3L9 6 6 9 1.6 4.7C.4 7.1.9 10.1 2.9 12.1c1.9 1.9 4.6 2.4 6.9 1.5l9.1 9.1c.4.4 1 .4 1.4 0l2.3-2.3c.5-.4.5-1.1.1-1.4z\"/>";
    private const string ErrorIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 6.41L17.59 5 12 10.59 6.41 5 5 6.41 10.59 12 5 17.59 6.41 19 12 13.41 17.59 19 19 17.59 13.41 12z\"/>";
    private const string SuccessIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M9 16.17L4.83 12l-1.42 1.41L9 19 21 7l-1.41-1.41z\"/>";
    private const string WarningIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M1 21h22L12 2 1 21zm12-3h-2v-2h2v2zm0-4h-2v-4h2v4z\"/>";

    /// <summary>
    /// Supplied by the parent; `null!` only silences the nullable warning, since `EditorRequired`
    /// asks callers to always set it.
    /// </summary>
    [Parameter, EditorRequired] public ChatMessage Message { get; set; } = null!;
    /// <summary>
    /// Used only by `ShowToolDetails` to open the detail dialog.
    /// </summary>
    [Inject] private IDialogService DialogService { get; set; } = null!;

    /// <summary>
    /// Rendering reads this copy, which `OnParametersSet` refreshes before each parameter-driven
    /// render, rather than reading `Message` directly.
    /// </summary>
    private ChatMessage _message = null!;
    /// <summary>
    /// Open state of the multi-tool popover; `TogglePopover` flips it and `ShowToolDetails` clears
    /// it, and each render passes it to `MudPopover`.
    /// </summary>
    private bool _popoverOpen;

    /// <summary>
    /// Hand-written render tree: each sequence number is a fixed constant per source position, and
    /// the two branches use disjoint ranges so Blazor's diff can tell them apart when the count
    /// changes between renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "style", "display: flex; align-items: center; padding: 2px 0; min-height: 32px;");

        // Only exactly one call takes this branch; zero and anything above one both fall to the
        // summary chip.
        if (_message.ToolCount == 1)
        {
            // Relies on `ToolInvocations` holding at least one entry whenever `ToolCount` is 1.
            var tool = _message.ToolInvocations[0];

            builder.OpenComponent<MudChip<string>>(2);
            builder.AddComponentParameter(3, "Size", Size.Small);
            // A failed call turns the whole chip error-coloured, not just its trailing icon.
            builder.AddComponentParameter(4, "Color", tool.Error != null ? Color.Error : Color.Default);
            builder.AddComponentParameter(5, "Variant", Variant.Outlined);
            builder.AddComponentParameter(6, "Icon", ToolIcon);
            // Created with this component as receiver, so Blazor re-renders this component after
            // the handler runs.
            builder.AddComponentParameter(7, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowToolDetails(tool)));
            builder.AddComponentParameter(8, "Style", "cursor: pointer;");
            builder.AddAttribute(9, "ChildContent", (RenderFragment)(content =>
            {
                content.AddContent(10, tool.ToolName);
                // The duration label is skipped entirely when no duration was recorded.
                if (tool.Duration.HasValue)
                {
                    content.OpenElement(11, "span");
                    content.AddAttribute(12, "style", "opacity: 0.7; margin-left: 4px; font-size: 0.85em;");
                    content.AddContent(13, FormatDuration(tool.Duration.Value));
                    content.CloseElement();
                }

                // Success is assumed whenever `Error` is null; there is no separate pending state.
                if (tool.Error != null)
                {
                    content.OpenComponent<MudIcon>(14);
                    content.AddComponentParameter(15, "Icon", ErrorIcon);
                    content.AddComponentParameter(16, "Size", Size.Small);
                    content.AddComponentParameter(17, "Color", Color.Error);
                    content.AddComponentParameter(18, "Class", "ml-1");
                    content.CloseComponent();
                }
                else
                {
                    content.OpenComponent<MudIcon>(19);
                    content.AddComponentParameter(20, "Icon", SuccessIcon);
                    content.AddComponentParameter(21, "Size", Size.Small);
                    content.AddComponentParameter(22, "Color", Color.Success);
                    content.AddComponentParameter(23, "Class", "ml-1");
                    content.CloseComponent();
                }
            }));
            builder.CloseComponent();
        }
        else
        {
            // `Any` yields false on an empty list, so zero calls render as the success variant.
            var hasErrors = _message.ToolInvocations.Any(t => t.Error != null);

            builder.OpenComponent<MudChip<string>>(24);
            builder.AddComponentParameter(25, "Size", Size.Small);
            // Mixed outcomes are summarised as a warning, not an error, in contrast to the
            // single-call chip.
            builder.AddComponentParameter(26, "Color", hasErrors ? Color.Warning : Color.Default);
            builder.AddComponentParameter(27, "Variant", Variant.Outlined);
            builder.AddComponentParameter(28, "Icon", ToolIcon);
            // Unlike the single-chip case, clicking here only flips popover visibility; the
            // receiver makes the new state render.
            builder.AddComponentParameter(29, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, TogglePopover));
            builder.AddComponentParameter(30, "Style", "cursor: pointer;");
            builder.AddAttribute(31, "ChildContent", (RenderFragment)(content =>
            {
                content.AddContent(32, _message.ToolCount);
                // Markup follows the numeric content, so a count of 3 displays as "3 tools used";
                // the trailing newline is collapsed as HTML whitespace.
                content.AddMarkupContent(33, " tools used\n");

                if (hasErrors)
                {
                    content.OpenComponent<MudIcon>(34);
                    content.AddComponentParameter(35, "Icon", WarningIcon);
                    content.AddComponentParameter(36, "Size", Size.Small);
                    content.AddComponentParameter(37, "Color", Color.Warning);
                    content.AddComponentParameter(38, "Class", "ml-1");
                    content.CloseComponent();
                }
                else
                {
                    content.OpenComponent<MudIcon>(39);
                    content.AddComponentParameter(40, "Icon", SuccessIcon);
                    content.AddComponentParameter(41, "Size", Size.Small);
                    content.AddComponentParameter(42, "Color", Color.Success);
                    content.AddComponentParameter(43, "Class", "ml-1");
                    content.CloseComponent();
                }
            }));
            builder.CloseComponent();

            // Rendered on every multi-tool render and shown or hidden solely through `Open`,
            // anchored below the chip's left edge.
            builder.OpenComponent<MudPopover>(44);
            builder.AddComponentParameter(45, "Open", _popoverOpen);
            builder.AddComponentParameter(46, "AnchorOrigin", Origin.BottomLeft);
            builder.AddComponentParameter(47, "TransformOrigin", Origin.TopLeft);
            builder.AddComponentParameter(48, "Class", "pa-2");
            // Caps the height at 300px and scrolls, so long call lists don't grow the popover
            // without limit.
            builder.AddComponentParameter(49, "Style", "max-height: 300px; overflow-y: auto; min-width: 280px;");
            builder.AddAttribute(50, "ChildContent", (RenderFragment)(popover =>
            {
                popover.OpenComponent<MudList<ToolInvocationInfo>>(51);
                popover.AddComponentParameter(52, "Dense", true);
                popover.AddComponentParameter(53, "Class", "py-0");
                popover.AddAttribute(54, "ChildContent", (RenderFragment)(list =>
                {
                    // C# gives each foreach iteration its own `tool`, so every item's click lambda
                    // opens the dialog for its own call.
                    foreach (var tool in _message.ToolInvocations)
                    {
                        list.OpenComponent<MudListItem<ToolInvocationInfo>>(55);
                        list.AddComponentParameter(56, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowToolDetails(tool)));
                        list.AddAttribute(57, "ChildContent", (RenderFragment)(item =>
                        {
                            item.OpenElement(58, "div");
                            item.AddAttribute(59, "style", "display: flex; align-items: center; gap: 8px; width: 100%;");

                            if (tool.Error != null)
                            {
                                item.OpenComponent<MudIcon>(60);
                                item.AddComponentParameter(61, "Icon", ErrorIcon);
                                item.AddComponentParameter(62, "Size", Size.Small);
                                item.AddComponentParameter(63, "Color", Color.Error);
                                item.CloseComponent();
                            }
                            else
                            {
                                item.OpenComponent<MudIcon>(64);
                                item.AddComponentParameter(65, "Icon", SuccessIcon);
                                item.AddComponentParameter(66, "Size", Size.Small);
                                item.AddComponentParameter(67, "Color", Color.Success);
                                item.CloseComponent();
                            }

                            item.OpenElement(68, "span");
                            item.AddAttribute(69, "style", "flex: 1;");
                            item.AddContent(70, tool.ToolName);
                            item.CloseElement();

                            // Same optional-duration rule as the single chip, with slightly lower
                            // opacity here.
                            if (tool.Duration.HasValue)
                            {
                                item.OpenElement(71, "span");
                                item.AddAttribute(72, "style", "opacity: 0.6; font-size: 0.85em;");
                                item.AddContent(73, FormatDuration(tool.Duration.Value));
                                item.CloseElement();
                            }

                            item.CloseElement();
                        }));
                        list.CloseComponent();
                    }
                }));
                popover.CloseComponent();
            }));
            builder.CloseComponent();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Runs before each render triggered by new parameters, so `_message` is set before
    /// `BuildRenderTree` first reads it.
    /// </summary>
    protected override void OnParametersSet()
    {
        _message = Message;
    }

    private void TogglePopover()
    {
        // Called with no arguments through the chip's `EventCallback`; the resulting re-render
        // shows or hides the popover.
        _popoverOpen = !_popoverOpen;
    }

    /// <summary>
    /// Shared click target for the single chip and every popover item; clearing `_popoverOpen`
    /// first means the re-render after the click's synchronous part already hides the list while
    /// the dialog opens.
    /// </summary>
    private async Task ShowToolDetails(ToolInvocationInfo tool)
    {
        _popoverOpen = false;
        // Typed parameters bind the call to the dialog's `Tool` property by expression rather than
        // by a string name.
        var parameters = new DialogParameters<ToolInvocationDialog>
        {
            { x => x.Tool, tool }
        };
        var options = new DialogOptions
        {
            MaxWidth = MaxWidth.ExtraLarge,
            FullWidth = true,
            CloseOnEscapeKey = true,
            CloseButton = true
        };

        // The tool name becomes the dialog title; the returned dialog reference is discarded, so
        // nothing here waits on or reacts to how the dialog closes.
        await DialogService.ShowAsync<ToolInvocationDialog>(tool.ToolName, parameters, options);
    }

    /// <summary>
    /// Picks the unit by magnitude: 0.25s gives "250ms", 12.34s gives "12.3s", 90s gives
    /// TotalMinutes 1.5 and so "1.5m". Rounding happens in the format, so 999.6ms shows as
    /// "1000ms", and negative spans fall into the milliseconds case.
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
