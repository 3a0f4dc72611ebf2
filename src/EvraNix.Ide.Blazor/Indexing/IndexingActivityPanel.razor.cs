/*
 * Renders a panel of recent indexing activity from an injected IndexingActivityStore: a header
 * with an item count, a fixed hint, and either an empty-state message or a table with one row per
 * activity. Rows come from ObservableForEach over Store.Items, and RenderActivityRow builds each
 * row from a single IndexingActivity. The subscription to Changed is made in OnInitialized and
 * removed in Dispose. Between those two points, every collection change schedules a re-render, so
 * the count chip and the empty-state check are read from the store again.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using EvraNix.Ide.Indexing;
using EvraNix.Observable.Blazor;
using MudBlazor;

namespace EvraNix.Ide.Blazor.Indexing;

// Recent indexing triggers received from a build's post-build
// /index call. Subscribes to the store's Changed event and calls
// StateHasChanged on the UI dispatcher when the collection changes.
public class IndexingActivityPanel : ComponentBase, IDisposable
{
    /// <summary>
    /// Set by the framework before OnInitialized runs, so the subscription made there can use it.
    /// </summary>
    [Inject] private IndexingActivityStore Store { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudStack>(0);
        builder.AddComponentParameter(1, "Spacing", 3);
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(content =>
        {
            RenderHeader(content);
            RenderHint(content);
            RenderActivityList(content);
        }));
        builder.CloseComponent();
    }

    private void RenderHeader(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudStack>(10);
        builder.AddComponentParameter(11, "Row", true);
        builder.AddComponentParameter(12, "AlignItems", AlignItems.Center);
        builder.AddComponentParameter(13, "Spacing", 2);
        builder.AddComponentParameter(14, "ChildContent", (RenderFragment)(row =>
        {
            row.OpenComponent<MudIcon>(15);
            row.AddComponentParameter(16, "Icon", Icons.Material.Filled.Bolt);
            row.AddComponentParameter(17, "Color", MudBlazor.Color.Primary);
            row.CloseComponent();

            row.OpenComponent<MudText>(18);
            row.AddComponentParameter(19, "Typo", Typo.h6);
            row.AddComponentParameter(20, "ChildContent", (RenderFragment)(text => text.AddContent(21, "Indexing Activity")));
            row.CloseComponent();

            row.OpenComponent<MudSpacer>(22);
            row.CloseComponent();

            row.OpenComponent<MudChip<string>>(23);
            row.AddComponentParameter(24, "Size", Size.Small);
            row.AddComponentParameter(25, "Variant", Variant.Text);
            row.AddComponentParameter(26, "Color", MudBlazor.Color.Default);
            row.AddComponentParameter(27, "ChildContent", (RenderFragment)(chip =>
            {
                // Count is read at render time, so the chip only shows the current number after
                // the re-render that OnChanged schedules.
                chip.AddContent(28, Store.Items.Count);
                chip.AddContent(29, " recent");
            }));
            row.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private static void RenderHint(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudAlert>(30);
        builder.AddComponentParameter(31, "Severity", Severity.Info);
        builder.AddComponentParameter(32, "Dense", true);
        builder.AddComponentParameter(33, "Variant", Variant.Outlined);
        builder.AddComponentParameter(34, "ChildContent", (RenderFragment)(alert =>
        {
            // Markup content is inserted as raw HTML, which is why the code tags render as
            // elements. The number between the two markup fragments is a literal in this method,
            // not a value read from the store.
            alert.AddMarkupContent(35, "Recent projects indexed via a build's post-build <code>ensure-ide</code> → <code>/index</code> trigger. Newest first; in-memory (last ");
            alert.AddContent(36, 200);
            alert.AddMarkupContent(37, ").");
        }));
        builder.CloseComponent();
    }

    private void RenderActivityList(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudPaper>(40);
        builder.AddComponentParameter(41, "Elevation", 1);
        builder.AddComponentParameter(42, "Class", "pa-2");
        builder.AddComponentParameter(43, "Style", "max-height:640px;overflow-y:auto;background:#1e1e1e;");
        builder.AddComponentParameter(44, "ChildContent", (RenderFragment)(paper =>
        {
            // With no items the table is skipped entirely and the fragment returns after the hint
            // text, so no empty table header is shown.
            if (Store.Items.Count == 0)
            {
                paper.OpenComponent<MudText>(45);
                paper.AddComponentParameter(46, "Typo", Typo.body2);
                paper.AddComponentParameter(47, "Class", "pa-4");
                paper.AddComponentParameter(48, "Style", "opacity:0.6;");
                paper.AddComponentParameter(49, "ChildContent", (RenderFragment)(text =>
                    text.AddMarkupContent(50, "No indexing activity yet. Build a project with <code>-p:IndexOnBuild=true</code> (with <code>Directory.Build.targets</code> dropped in) to see it here.")));
                paper.CloseComponent();
                return;
            }

            paper.OpenComponent<MudSimpleTable>(51);
            paper.AddComponentParameter(52, "Dense", true);
            paper.AddComponentParameter(53, "Hover", true);
            paper.AddComponentParameter(54, "Elevation", 0);
            paper.AddComponentParameter(55, "Style", "background:transparent;");
            paper.AddComponentParameter(56, "ChildContent", (RenderFragment)(table =>
            {
                // The header row is static markup. Its five cells and fixed widths must stay in
                // step with the five td elements RenderActivityRow opens for each row.
                table.AddMarkupContent(57,
                    "<thead><tr><th style=\"width:140px;\">Time</th>" +
                    "<th>Project</th>" +
                    "<th style=\"width:90px;\">Toolchain</th>" +
                    "<th style=\"width:120px;\">Result</th>" +
                    "<th style=\"width:110px;text-align:right;\">Types</th></tr></thead>");
                table.OpenElement(58, "tbody");
                table.OpenComponent<ObservableForEach<IndexingActivity>>(59);
                table.AddComponentParameter(60, "ItemSource", Store.Items);
                table.AddComponentParameter(61, "Virtualize", false);
                // The nested lambda passes each IndexingActivity to RenderActivityRow, which
                // writes one tr into the surrounding tbody.
                table.AddComponentParameter(62, "ChildContent", (RenderFragment<IndexingActivity>)(activity => row => RenderActivityRow(row, activity)));
                table.CloseComponent();
                table.CloseElement();
            }));
            paper.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Builds one table row with time, project, toolchain, result and type-count cells. Timestamps
    /// are converted to local time: the cell shows only HH:mm:ss, while the tooltip shows the full
    /// yyyy-MM-dd HH:mm:ss text from FullTime.
    /// </summary>
    private static void RenderActivityRow(RenderTreeBuilder builder, IndexingActivity a)
    {
        builder.OpenElement(70, "tr");

        builder.OpenElement(71, "td");
        builder.AddAttribute(72, "style", "opacity:0.7;font-family:monospace;font-size:0.8rem;");
        builder.OpenComponent<MudTooltip>(73);
        builder.AddComponentParameter(74, "Text", FullTime(a.Timestamp));
        builder.AddComponentParameter(75, "ChildContent", (RenderFragment)(tip =>
            tip.AddContent(76, a.Timestamp.ToLocalTime().ToString("HH:mm:ss"))));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(77, "td");
        builder.OpenComponent<MudTooltip>(78);
        // The tooltip shows the full ProjectPath, while the cell shows only ProjectName.
        builder.AddComponentParameter(79, "Text", a.ProjectPath);
        builder.AddComponentParameter(80, "ChildContent", (RenderFragment)(tip =>
        {
            tip.OpenElement(81, "span");
            tip.AddAttribute(82, "style", "font-family:monospace;");
            tip.AddContent(83, a.ProjectName);
            tip.CloseElement();
        }));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(84, "td");
        builder.OpenComponent<MudChip<string>>(85);
        builder.AddComponentParameter(86, "Size", Size.Small);
        builder.AddComponentParameter(87, "Variant", Variant.Outlined);
        // Only the exact lowercase string "win" gets the Info colour. Any other toolchain value,
        // including null or a different case, gets Tertiary.
        builder.AddComponentParameter(88, "Color", a.Toolchain == "win" ? MudBlazor.Color.Info : MudBlazor.Color.Tertiary);
        builder.AddComponentParameter(89, "ChildContent", (RenderFragment)(chip => chip.AddContent(90, a.Toolchain)));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(91, "td");
        builder.OpenComponent<MudChip<string>>(92);
        builder.AddComponentParameter(93, "Size", Size.Small);
        builder.AddComponentParameter(94, "Variant", Variant.Filled);
        builder.AddComponentParameter(95, "Color", OutcomeColor(a.Outcome));
        builder.AddComponentParameter(96, "Icon", OutcomeIcon(a.Outcome));
        builder.AddComponentParameter(97, "ChildContent", (RenderFragment)(chip => chip.AddContent(98, a.Outcome)));
        builder.CloseComponent();
        // The error icon and its tooltip appear only for Failed outcomes that carry a non-empty
        // Error. A Failed entry without an error shows just the chip.
        if (a.Outcome == IndexingOutcome.Failed && !string.IsNullOrEmpty(a.Error))
        {
            builder.OpenComponent<MudTooltip>(99);
            builder.AddComponentParameter(100, "Text", a.Error);
            builder.AddComponentParameter(101, "ChildContent", (RenderFragment)(tip =>
            {
                tip.OpenComponent<MudIcon>(102);
                tip.AddComponentParameter(103, "Icon", Icons.Material.Filled.Info);
                tip.AddComponentParameter(104, "Size", Size.Small);
                tip.AddComponentParameter(105, "Color", MudBlazor.Color.Error);
                tip.AddComponentParameter(106, "Class", "ml-1");
                tip.CloseComponent();
            }));
            builder.CloseComponent();
        }
        builder.CloseElement();

        builder.OpenElement(107, "td");
        builder.AddAttribute(108, "style", "text-align:right;font-family:monospace;font-size:0.8rem;");
        // Type counts are shown only for Indexed entries. Skipped, Failed and any other outcome
        // show a dimmed dash instead.
        if (a.Outcome == IndexingOutcome.Indexed)
        {
            builder.OpenElement(109, "span");
            builder.AddContent(110, a.SourceTypes);
            builder.AddContent(111, " src / ");
            builder.AddContent(112, a.PackageTypes);
            builder.AddContent(113, " pkg");
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(114, "<span style=\"opacity:0.4;\">—</span>");
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        // The same method group is used here and in Dispose, so the later removal matches this
        // subscription.
        Store.Changed += OnChanged;
    }

    private void OnChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Changed may be raised outside the renderer's synchronization context, so StateHasChanged
        // is marshalled through InvokeAsync. The returned task is discarded, which keeps the
        // handler from blocking the store.
        _ = InvokeAsync(StateHasChanged);
    }

    private static string FullTime(DateTimeOffset ts) =>
        ts.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");

    /// <summary>
    /// Unknown enum values fall back to Default, the same colour used for Skipped.
    /// </summary>
    private static MudBlazor.Color OutcomeColor(IndexingOutcome o) => o switch
    {
        IndexingOutcome.Indexed => MudBlazor.Color.Success,
        IndexingOutcome.Skipped => MudBlazor.Color.Default,
        IndexingOutcome.Failed => MudBlazor.Color.Error,
        _ => MudBlazor.Color.Default,
    };

    /// <summary>
    /// Unknown enum values fall back to a help icon, unlike the colour map, where they match
    /// Skipped.
    /// </summary>
    private static string OutcomeIcon(IndexingOutcome o) => o switch
    {
        IndexingOutcome.Indexed => MudBlazor.Icons.Material.Filled.CheckCircle,
        IndexingOutcome.Skipped => MudBlazor.Icons.Material.Filled.RemoveCircleOutline,
        IndexingOutcome.Failed => MudBlazor.Icons.Material.Filled.Error,
        _ => MudBlazor.Icons.Material.Filled.HelpOutline,
    };

    /// <summary>
    /// Without this removal, the store's event would keep a reference to the disposed component and
    /// keep scheduling renders for it.
    /// </summary>
    public void Dispose() => Store.Changed -= OnChanged;
}
