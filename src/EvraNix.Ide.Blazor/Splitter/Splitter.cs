/*
 * Blazor component that lays out two panels with a draggable bar between them, in a row or a
 * column. The first panel's size comes from the dragged value or else from Size, clamped to Min1
 * and Max1 in pixels. Pressing the bar puts a full-window overlay in place that receives the mouse
 * moves and the release, so dragging keeps working when the pointer passes over either panel.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace EvraNix.Blazor.Splitter;

public enum Orientation { Horizontal, Vertical }

/// <summary>
/// Two panels side by side (stacked when Vertical). The first starts at Size and the user drags the bar
/// to resize it between Min1 and Max1 (sizes in px).
/// </summary>
public class Splitter : ComponentBase
{
    [Parameter] public Orientation Orientation { get; set; }
    [Parameter] public string Size { get; set; } = "300px";
    [Parameter] public string? Min1 { get; set; }
    [Parameter] public string? Max1 { get; set; }
    [Parameter] public string BarColor { get; set; } = "var(--mud-palette-divider)";
    [Parameter] public RenderFragment? FirstPanel { get; set; }
    [Parameter] public RenderFragment? SecondPanel { get; set; }

    /// <summary>
    /// Null until the first drag; then it replaces Size as the starting value.
    /// </summary>
    private double? _size;
    private bool _dragging;
    private double _dragStart;
    private double _sizeAtDragStart;

    private bool Horizontal => Orientation == Orientation.Horizontal;

    /// <summary>
    /// Example: Size "300px", Min1 "200px", Max1 "400px" and a drag to 450 gives 400. A Size that
    /// does not parse as pixels gives 0, which is then raised to Min1.
    /// </summary>
    private double FirstPanelSize => Math.Clamp(_size ?? Px(Size) ?? 0, Px(Min1) ?? 0, Px(Max1) ?? double.MaxValue);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var dimension = Horizontal ? "width" : "height";
        var cursor = Horizontal ? "col-resize" : "row-resize";
        // Invariant culture keeps the decimal point a dot in the CSS value, whatever the server
        // culture.
        var size = FirstPanelSize.ToString(CultureInfo.InvariantCulture) + "px";
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "splitter");
        builder.AddAttribute(2, "style", $"display: flex; flex-direction: {(Horizontal ? "row" : "column")}; width: 100%; height: 100%;");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "splitter-first");
        builder.AddAttribute(5, "style", $"flex: 0 0 {size}; {dimension}: {size}; overflow: auto;");
        builder.AddContent(6, FirstPanel);
        builder.CloseElement();

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "splitter-bar");
        builder.AddAttribute(9, "style", $"flex: 0 0 5px; cursor: {cursor}; background: {BarColor};");
        builder.AddAttribute(10, "onmousedown", EventCallback.Factory.Create<MouseEventArgs>(this, StartDrag));
        builder.CloseElement();

        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "splitter-second");
        // min-width or min-height 0 lets the second panel shrink below its content's size instead
        // of pushing the bar.
        builder.AddAttribute(13, "style", $"flex: 1 1 0; min-{dimension}: 0; overflow: auto;");
        builder.AddContent(14, SecondPanel);
        builder.CloseElement();

        // The overlay exists only while dragging. It covers the window above all else, so
        // mousemove and mouseup reach this component rather than the panels.
        if (_dragging)
        {
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "splitter-drag-overlay");
            builder.AddAttribute(17, "style", $"position: fixed; inset: 0; z-index: 10000; cursor: {cursor};");
            builder.AddAttribute(18, "onmousemove", EventCallback.Factory.Create<MouseEventArgs>(this, Drag));
            builder.AddAttribute(19, "onmouseup", EventCallback.Factory.Create<MouseEventArgs>(this, EndDrag));
            builder.AddAttribute(20, "onmouseleave", EventCallback.Factory.Create<MouseEventArgs>(this, EndDrag));
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    private void StartDrag(MouseEventArgs e)
    {
        _dragging = true;
        _dragStart = Horizontal ? e.ClientX : e.ClientY;
        // Stores the clamped size, so a drag that starts after an out-of-range value begins from
        // what is on screen.
        _sizeAtDragStart = FirstPanelSize;
    }

    /// <summary>
    /// Kept unclamped during the drag. Clamping happens when rendering. Example: start at ClientX
    /// 500 with size 300 and move to 560 gives 360.
    /// </summary>
    private void Drag(MouseEventArgs e) => _size = _sizeAtDragStart + (Horizontal ? e.ClientX : e.ClientY) - _dragStart;

    private void EndDrag(MouseEventArgs e)
    {
        Drag(e);
        // Stores the clamped value so the next drag starts from the visible size, not from a
        // position past Min1 or Max1.
        _size = FirstPanelSize;
        _dragging = false;
    }

    /// <summary>
    /// Only plain pixel values parse: "250px" or "250" gives 250, while "50%" or null gives null,
    /// so the caller's fallback applies.
    /// </summary>
    private static double? Px(string? size) =>
        double.TryParse(size?.Replace("px", "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var px) ? px : null;
}
