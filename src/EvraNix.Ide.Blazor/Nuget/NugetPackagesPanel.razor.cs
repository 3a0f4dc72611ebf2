/*
 * Shows the NuGet packages that indexed projects reference, grouped by package name, and lets the
 * user move selected packages to their latest version. LoadData reads references from
 * SymbolIndexDb, groups them without regard to case, and has BuildGroupModel ask NugetRepository
 * whether each package is recognised and what its latest version is. The render methods read the
 * shared fields _groups, _selected and _availableVersions; row checkboxes write
 * NugetGroupModel.IsSelected directly. UpdateSelected sends each selected updatable group to
 * NugetUpdateService in turn, then reloads, which replaces every group model and clears selection
 * and details.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using EvraNix.CSharp.Services;
using static EvraNix.CSharp.Services.NugetRepository;
using static EvraNix.CSharp.Services.SymbolIndexDb;
using MudBlazor;

namespace EvraNix.Ide.Blazor.Nuget;

/// <summary>
/// The whole UI is built in code through BuildRenderTree rather than in markup; each event callback
/// is created with this as receiver, so Blazor re-renders the component after the handler finishes.
/// </summary>
public class NugetPackagesPanel : ComponentBase
{
    /// <summary>
    /// Filled by dependency injection before OnInitialized runs; the null! initialisers only quiet
    /// nullable warnings until then.
    /// </summary>
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private NugetUpdateService UpdateService { get; set; } = null!;
    [Inject] private NugetRepository NugetRepo { get; set; } = null!;
    [Inject] private SymbolIndexDb Db { get; set; } = null!;

    /// <summary>
    /// Sorted list of all groups; LoadData replaces it as a whole, so any model reference held from
    /// before a reload no longer belongs to it.
    /// </summary>
    private List<NugetGroupModel> _groups = new();
    /// <summary>
    /// Versions for the package open in the details panel; stays empty when nothing is open or when
    /// that package is not recognised by NugetRepository.
    /// </summary>
    private List<NugetVersionInfo> _availableVersions = new();
    private string _search = "";
    /// <summary>
    /// LoadData sets this and clears it in its finally block, even when the database call throws.
    /// </summary>
    private bool _loading = true;
    private bool _showUpdatableOnly;
    private bool _updating;
    /// <summary>
    /// Group shown in the details panel; rows are matched to it by reference, not by name.
    /// </summary>
    private NugetGroupModel? _selected;
    /// <summary>
    /// Records the last header checkbox value rather than being computed from the rows; LoadData
    /// resets it because fresh models start unselected.
    /// </summary>
    private bool _allSelected;

    /// <summary>
    /// Counts selected groups, not projects.
    /// </summary>
    private int _selectedCount => _groups.Count(g => g.IsSelected);
    /// <summary>
    /// Counts only direct references. For example, two selected groups with 3 and 2 direct project
    /// ids give the toolbar text "2 selected, 5 project(s)".
    /// </summary>
    private int _selectedProjectCount => _groups.Where(g => g.IsSelected).Sum(g => g.DirectProjectIds.Count);

    /// <summary>
    /// Evaluated again on every access, so it always reflects the current search text, checkbox and
    /// IsSelected values. A whitespace-only search applies no filter. "json" matches
    /// "Newtonsoft.Json" because the match is a case-insensitive substring.
    /// </summary>
    private IEnumerable<NugetGroupModel> FilteredGroups
    {
        get
        {
            var q = _groups.AsEnumerable();
            if (!string.IsNullOrWhiteSpace(_search))
                q = q.Where(g => g.PackageName.Contains(_search, StringComparison.OrdinalIgnoreCase));
            if (_showUpdatableOnly)
                q = q.Where(g => g.IsUpdatable);
            return q;
        }
    }

    /// <summary>
    /// Loads synchronously, so _groups is filled before the first render.
    /// </summary>
    protected override void OnInitialized()
    {
        LoadData();
    }

    /// <summary>
    /// Toolbar and filters always render. After them, exactly one of three things appears: a
    /// progress bar while loading, an alert when no groups exist, or the package grid. Each helper
    /// sits inside its own region, which lets it restart sequence numbers at 0 without clashing
    /// with the numbers used here.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudStack>(0);
        builder.AddComponentParameter(1, "Spacing", 3);
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenRegion(3);
            RenderToolbar(content);
            content.CloseRegion();

            content.OpenRegion(4);
            RenderFilters(content);
            content.CloseRegion();

            if (_loading)
            {
                content.OpenComponent<MudProgressLinear>(5);
                content.AddComponentParameter(6, "Indeterminate", true);
                content.AddComponentParameter(7, "Color", Color.Primary);
                content.CloseComponent();
                return;
            }

            // Tests _groups, not FilteredGroups, so a search with no matches shows an empty table
            // rather than this alert.
            if (_groups.Count == 0)
            {
                content.OpenComponent<MudAlert>(8);
                content.AddComponentParameter(9, "Severity", Severity.Info);
                content.AddComponentParameter(10, "ChildContent", (RenderFragment)(alert =>
                    alert.AddContent(11, "No packages found. Index a folder first to populate project references.")));
                content.CloseComponent();
                return;
            }

            content.OpenRegion(12);
            RenderPackages(content);
            content.CloseRegion();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Title on the left. On the right: a selection summary shown only when something is selected,
    /// the update button, and the refresh button.
    /// </summary>
    private void RenderToolbar(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudStack>(0);
        builder.AddComponentParameter(1, "Row", true);
        builder.AddComponentParameter(2, "AlignItems", AlignItems.Center);
        builder.AddComponentParameter(3, "Justify", Justify.SpaceBetween);
        builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(bar =>
        {
            bar.OpenComponent<MudText>(5);
            bar.AddComponentParameter(6, "Typo", Typo.h5);
            bar.AddComponentParameter(7, "ChildContent", (RenderFragment)(t => t.AddContent(8, "NuGet Packages")));
            bar.CloseComponent();

            bar.OpenComponent<MudStack>(9);
            bar.AddComponentParameter(10, "Row", true);
            bar.AddComponentParameter(11, "Spacing", 2);
            bar.AddComponentParameter(12, "AlignItems", AlignItems.Center);
            bar.AddComponentParameter(13, "ChildContent", (RenderFragment)(actions =>
            {
                if (_selectedCount > 0)
                {
                    actions.OpenComponent<MudText>(14);
                    actions.AddComponentParameter(15, "Typo", Typo.body2);
                    actions.AddComponentParameter(16, "Style", "opacity:0.6;");
                    actions.AddComponentParameter(17, "ChildContent", (RenderFragment)(t =>
                    {
                        t.AddContent(18, _selectedCount);
                        t.AddContent(19, " selected, ");
                        t.AddContent(20, _selectedProjectCount);
                        t.AddContent(21, " project(s)");
                    }));
                    actions.CloseComponent();
                }

                actions.OpenComponent<MudButton>(22);
                actions.AddComponentParameter(23, "Variant", Variant.Filled);
                actions.AddComponentParameter(24, "Color", Color.Primary);
                actions.AddComponentParameter(25, "Size", Size.Small);
                actions.AddComponentParameter(26, "StartIcon", Icons.Material.Filled.SystemUpdateAlt);
                // Disabled while nothing is selected or an update is running, so a second batch
                // cannot start while one is in progress.
                actions.AddComponentParameter(27, "Disabled", _selectedCount == 0 || _updating);
                actions.AddComponentParameter(28, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, UpdateSelected));
                actions.AddComponentParameter(29, "ChildContent", (RenderFragment)(label =>
                {
                    // While an update runs, the button label becomes a spinner plus "Updating..."
                    // instead of the normal text.
                    if (_updating)
                    {
                        label.OpenComponent<MudProgressCircular>(30);
                        label.AddComponentParameter(31, "Size", Size.Small);
                        label.AddComponentParameter(32, "Indeterminate", true);
                        label.AddComponentParameter(33, "Class", "mr-2");
                        label.CloseComponent();
                        label.AddContent(34, "Updating...");
                        return;
                    }
                    label.AddContent(35, "Update Selected");
                }));
                actions.CloseComponent();

                actions.OpenComponent<MudIconButton>(36);
                actions.AddComponentParameter(37, "Icon", Icons.Material.Filled.Refresh);
                actions.AddComponentParameter(38, "Size", Size.Small);
                // Refresh is blocked during an update so the group list is not rebuilt while an
                // update is in flight.
                actions.AddComponentParameter(39, "Disabled", _updating);
                actions.AddComponentParameter(40, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Refresh));
                actions.CloseComponent();
            }));
            bar.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Binding is wired by hand: each control receives the field as Value, and its ValueChanged
    /// callback writes the field back. The re-render that follows re-evaluates FilteredGroups.
    /// </summary>
    private void RenderFilters(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudStack>(0);
        builder.AddComponentParameter(1, "Row", true);
        builder.AddComponentParameter(2, "AlignItems", AlignItems.Center);
        builder.AddComponentParameter(3, "Spacing", 2);
        builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(filters =>
        {
            filters.OpenComponent<MudTextField<string>>(5);
            filters.AddComponentParameter(6, "Placeholder", "Search packages...");
            filters.AddComponentParameter(7, "Variant", Variant.Outlined);
            filters.AddComponentParameter(8, "Margin", Margin.Dense);
            filters.AddComponentParameter(9, "Adornment", Adornment.Start);
            filters.AddComponentParameter(10, "AdornmentIcon", Icons.Material.Filled.Search);
            // Immediate with a 300 ms debounce updates the search while the user types, but only
            // after typing pauses.
            filters.AddComponentParameter(11, "Immediate", true);
            filters.AddComponentParameter(12, "DebounceInterval", 300d);
            filters.AddComponentParameter(13, "Style", "flex:1;");
            filters.AddComponentParameter(14, "Value", _search);
            filters.AddComponentParameter(15, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _search = v));
            filters.CloseComponent();

            filters.OpenComponent<MudCheckBox<bool>>(16);
            filters.AddComponentParameter(17, "Label", "Updatable only");
            filters.AddComponentParameter(18, "Color", Color.Primary);
            filters.AddComponentParameter(19, "Dense", true);
            filters.AddComponentParameter(20, "Value", _showUpdatableOnly);
            filters.AddComponentParameter(21, "ValueChanged", EventCallback.Factory.Create<bool>(this, v => _showUpdatableOnly = v));
            filters.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// When a package is selected, the table takes 7 of 12 columns at md width and the details take
    /// the other 5; otherwise the table fills the row.
    /// </summary>
    private void RenderPackages(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudGrid>(0);
        builder.AddComponentParameter(1, "Spacing", 3);
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(grid =>
        {
            grid.OpenComponent<MudItem>(3);
            grid.AddComponentParameter(4, "xs", 12);
            grid.AddComponentParameter(5, "md", _selected != null ? 7 : 12);
            grid.AddComponentParameter(6, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<MudTable<NugetGroupModel>>(7);
                // Passes the lazy FilteredGroups query, which the table enumerates each time it
                // renders.
                item.AddComponentParameter(8, "Items", FilteredGroups);
                item.AddComponentParameter(9, "Dense", true);
                item.AddComponentParameter(10, "Hover", true);
                item.AddComponentParameter(11, "Elevation", 1);
                item.AddComponentParameter(12, "FixedHeader", true);
                item.AddComponentParameter(13, "Height", "calc(100vh - 260px)");
                item.AddComponentParameter(14, "RowClassFunc", new Func<NugetGroupModel, int, string>(RowClass));
                item.AddComponentParameter(15, "OnRowClick",
                    EventCallback.Factory.Create<TableRowClickEventArgs<NugetGroupModel>>(this, OnRowClick));
                item.AddComponentParameter(16, "HeaderContent", (RenderFragment)RenderHeader);
                // Adapts RenderRow to the table's RenderFragment<T> row template; the table calls
                // it once per item.
                item.AddComponentParameter(17, "RowTemplate",
                    (RenderFragment<NugetGroupModel>)(context => row => RenderRow(row, context)));
                item.CloseComponent();
            }));
            grid.CloseComponent();

            // _selected is read once so the null check and RenderDetails see the same model.
            var selected = _selected;
            if (selected != null)
            {
                grid.OpenRegion(18);
                RenderDetails(grid, selected);
                grid.CloseRegion();
            }
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Five header cells, which must stay in step with the five cells RenderRow emits per row.
    /// </summary>
    private void RenderHeader(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudTh>(0);
        builder.AddComponentParameter(1, "Style", "width:40px;");
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(th =>
        {
            th.OpenComponent<MudCheckBox<bool>>(3);
            th.AddComponentParameter(4, "Value", _allSelected);
            th.AddComponentParameter(5, "ValueChanged", EventCallback.Factory.Create<bool>(this, ToggleSelectAll));
            th.AddComponentParameter(6, "Color", Color.Primary);
            th.AddComponentParameter(7, "Dense", true);
            th.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudTh>(8);
        builder.AddComponentParameter(9, "ChildContent", (RenderFragment)(th => th.AddContent(10, "Package")));
        builder.CloseComponent();

        builder.OpenComponent<MudTh>(11);
        builder.AddComponentParameter(12, "ChildContent", (RenderFragment)(th => th.AddContent(13, "Current")));
        builder.CloseComponent();

        builder.OpenComponent<MudTh>(14);
        builder.AddComponentParameter(15, "ChildContent", (RenderFragment)(th => th.AddContent(16, "Latest")));
        builder.CloseComponent();

        builder.OpenComponent<MudTh>(17);
        builder.AddComponentParameter(18, "Style", "width:50px;text-align:right;");
        builder.AddComponentParameter(19, "ChildContent", (RenderFragment)(th => th.AddContent(20, "Proj")));
        builder.CloseComponent();
    }

    /// <summary>
    /// Cell order is: selection checkbox, name and repository, current versions, latest-version
    /// status, and project count.
    /// </summary>
    private void RenderRow(RenderTreeBuilder builder, NugetGroupModel context)
    {
        builder.OpenComponent<MudTd>(0);
        builder.AddComponentParameter(1, "ChildContent", (RenderFragment)(td =>
        {
            // Only updatable rows get a checkbox; all other rows leave this cell empty.
            if (context.IsUpdatable)
            {
                td.OpenComponent<MudCheckBox<bool>>(2);
                td.AddComponentParameter(3, "Color", Color.Primary);
                td.AddComponentParameter(4, "Dense", true);
                td.AddComponentParameter(5, "Value", context.IsSelected);
                // Writes straight into the model; the value lasts until LoadData replaces the
                // groups.
                td.AddComponentParameter(6, "ValueChanged", EventCallback.Factory.Create<bool>(this, v => context.IsSelected = v));
                td.CloseComponent();
            }
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudTd>(7);
        builder.AddComponentParameter(8, "ChildContent", (RenderFragment)(td =>
        {
            td.OpenComponent<MudStack>(9);
            td.AddComponentParameter(10, "Spacing", 0);
            td.AddComponentParameter(11, "ChildContent", (RenderFragment)(stack =>
            {
                stack.OpenComponent<MudText>(12);
                stack.AddComponentParameter(13, "Typo", Typo.body2);
                stack.AddComponentParameter(14, "Style", "font-weight:600;");
                stack.AddComponentParameter(15, "ChildContent", (RenderFragment)(t => t.AddContent(16, context.PackageName)));
                stack.CloseComponent();

                if (context.RepositoryName != null)
                {
                    stack.OpenComponent<MudText>(17);
                    stack.AddComponentParameter(18, "Typo", Typo.caption);
                    stack.AddComponentParameter(19, "Style", "opacity:0.6;");
                    stack.AddComponentParameter(20, "ChildContent", (RenderFragment)(t => t.AddContent(21, context.RepositoryName)));
                    stack.CloseComponent();
                }
            }));
            td.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudTd>(22);
        builder.AddComponentParameter(23, "ChildContent", (RenderFragment)(td =>
        {
            // One chip per versioned entry, showing the version and its project count, e.g. "1.2.0
            // (3)". All chips turn green together when the group is up to date.
            foreach (var cv in context.CurrentVersions)
            {
                td.OpenComponent<MudChip<string>>(24);
                td.AddComponentParameter(25, "Size", Size.Small);
                td.AddComponentParameter(26, "Variant", Variant.Text);
                td.AddComponentParameter(27, "Color", context.IsUpToDate ? Color.Success : Color.Default);
                td.AddComponentParameter(28, "ChildContent", (RenderFragment)(chip =>
                {
                    chip.AddContent(29, cv.Version);
                    chip.AddContent(30, " (");
                    chip.AddContent(31, cv.ProjectCount);
                    chip.AddContent(32, ")");
                }));
                td.CloseComponent();
            }
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudTd>(33);
        builder.AddComponentParameter(34, "ChildContent", (RenderFragment)(td =>
        {
            // A latest version is shown only for recognised packages whose latest version is
            // known. Every other row shows the caption "ext".
            if (context.IsOurs && context.LatestVersion != null)
            {
                if (context.IsUpToDate)
                {
                    td.OpenComponent<MudChip<string>>(35);
                    td.AddComponentParameter(36, "Size", Size.Small);
                    td.AddComponentParameter(37, "Color", Color.Success);
                    td.AddComponentParameter(38, "Variant", Variant.Filled);
                    td.AddComponentParameter(39, "Icon", Icons.Material.Filled.Check);
                    td.AddComponentParameter(40, "ChildContent", (RenderFragment)(chip => chip.AddContent(41, "up to date")));
                    td.CloseComponent();
                    return;
                }

                td.OpenComponent<MudChip<string>>(42);
                td.AddComponentParameter(43, "Size", Size.Small);
                td.AddComponentParameter(44, "Color", Color.Info);
                td.AddComponentParameter(45, "Variant", Variant.Filled);
                td.AddComponentParameter(46, "ChildContent", (RenderFragment)(chip => chip.AddContent(47, context.LatestVersion)));
                td.CloseComponent();
                return;
            }

            td.OpenComponent<MudText>(48);
            td.AddComponentParameter(49, "Typo", Typo.caption);
            td.AddComponentParameter(50, "Style", "opacity:0.6;");
            td.AddComponentParameter(51, "ChildContent", (RenderFragment)(t => t.AddContent(52, "ext")));
            td.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudTd>(53);
        builder.AddComponentParameter(54, "Style", "text-align:right;");
        // Counts every referencing project, both direct and transitive, so it can be larger than
        // the number the update touches.
        builder.AddComponentParameter(55, "ChildContent", (RenderFragment)(td => td.AddContent(56, context.TotalProjectCount)));
        builder.CloseComponent();
    }

    /// <summary>
    /// Details column stacked as: header, versions summary, divider, project table, and, when any
    /// were loaded, available versions.
    /// </summary>
    private void RenderDetails(RenderTreeBuilder builder, NugetGroupModel selected)
    {
        builder.OpenComponent<MudItem>(0);
        builder.AddComponentParameter(1, "xs", 12);
        builder.AddComponentParameter(2, "md", 5);
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(item =>
        {
            item.OpenComponent<MudPaper>(4);
            item.AddComponentParameter(5, "Elevation", 1);
            item.AddComponentParameter(6, "Class", "pa-4");
            item.AddComponentParameter(7, "Style", "height:calc(100vh - 260px);overflow-y:auto;");
            item.AddComponentParameter(8, "ChildContent", (RenderFragment)(paper =>
            {
                paper.OpenComponent<MudStack>(9);
                paper.AddComponentParameter(10, "Spacing", 3);
                paper.AddComponentParameter(11, "ChildContent", (RenderFragment)(panel =>
                {
                    panel.OpenRegion(12);
                    RenderDetailsHeader(panel, selected);
                    panel.CloseRegion();

                    panel.OpenRegion(13);
                    RenderDetailsVersions(panel, selected);
                    panel.CloseRegion();

                    panel.OpenComponent<MudDivider>(14);
                    panel.CloseComponent();

                    panel.OpenComponent<MudText>(15);
                    panel.AddComponentParameter(16, "Typo", Typo.subtitle2);
                    panel.AddComponentParameter(17, "ChildContent", (RenderFragment)(t =>
                    {
                        t.AddContent(18, "Used in ");
                        // Counts project references, not distinct versions, so it can differ from
                        // the number of version chips.
                        t.AddContent(19, selected.Projects.Count);
                        t.AddContent(20, " project(s)");
                    }));
                    panel.CloseComponent();

                    panel.OpenRegion(21);
                    RenderDetailsProjects(panel, selected);
                    panel.CloseRegion();

                    if (_availableVersions.Count > 0)
                    {
                        panel.OpenRegion(22);
                        RenderAvailableVersions(panel, selected);
                        panel.CloseRegion();
                    }
                }));
                paper.CloseComponent();
            }));
            item.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// The close button clears _selected. RenderPackages then omits the panel and the table widens
    /// back to full width.
    /// </summary>
    private void RenderDetailsHeader(RenderTreeBuilder builder, NugetGroupModel selected)
    {
        builder.OpenComponent<MudStack>(0);
        builder.AddComponentParameter(1, "Row", true);
        builder.AddComponentParameter(2, "AlignItems", AlignItems.Start);
        builder.AddComponentParameter(3, "Justify", Justify.SpaceBetween);
        builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(header =>
        {
            header.OpenComponent<MudStack>(5);
            header.AddComponentParameter(6, "Spacing", 0);
            header.AddComponentParameter(7, "ChildContent", (RenderFragment)(title =>
            {
                title.OpenComponent<MudText>(8);
                title.AddComponentParameter(9, "Typo", Typo.h6);
                title.AddComponentParameter(10, "ChildContent", (RenderFragment)(t => t.AddContent(11, selected.PackageName)));
                title.CloseComponent();

                if (selected.RepositoryName != null)
                {
                    title.OpenComponent<MudText>(12);
                    title.AddComponentParameter(13, "Typo", Typo.caption);
                    title.AddComponentParameter(14, "Style", "opacity:0.6;");
                    title.AddComponentParameter(15, "ChildContent", (RenderFragment)(t =>
                    {
                        t.AddContent(16, "repo: ");
                        t.AddContent(17, selected.RepositoryName);
                    }));
                    title.CloseComponent();
                }
            }));
            header.CloseComponent();

            header.OpenComponent<MudIconButton>(18);
            header.AddComponentParameter(19, "Icon", Icons.Material.Filled.Close);
            header.AddComponentParameter(20, "Size", Size.Small);
            header.AddComponentParameter(21, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _selected = null));
            header.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void RenderDetailsVersions(RenderTreeBuilder builder, NugetGroupModel selected)
    {
        builder.OpenComponent<MudStack>(0);
        builder.AddComponentParameter(1, "Row", true);
        builder.AddComponentParameter(2, "Spacing", 2);
        builder.AddComponentParameter(3, "AlignItems", AlignItems.Center);
        builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(versions =>
        {
            foreach (var cv in selected.CurrentVersions)
            {
                versions.OpenComponent<MudChip<string>>(5);
                versions.AddComponentParameter(6, "Size", Size.Small);
                versions.AddComponentParameter(7, "Variant", Variant.Outlined);
                versions.AddComponentParameter(8, "ChildContent", (RenderFragment)(chip =>
                {
                    chip.AddContent(9, cv.Version);
                    chip.AddContent(10, " (");
                    chip.AddContent(11, cv.ProjectCount);
                    chip.AddContent(12, " proj)");
                }));
                versions.CloseComponent();
            }

            // When behind, shows an arrow pointing to the latest version. When up to date, shows a
            // success chip. When the latest version is unknown, shows neither.
            if (selected.LatestVersion != null && !selected.IsUpToDate)
            {
                versions.OpenComponent<MudIcon>(13);
                versions.AddComponentParameter(14, "Icon", Icons.Material.Filled.ArrowForward);
                versions.AddComponentParameter(15, "Size", Size.Small);
                versions.CloseComponent();

                versions.OpenComponent<MudChip<string>>(16);
                versions.AddComponentParameter(17, "Size", Size.Small);
                versions.AddComponentParameter(18, "Color", Color.Info);
                versions.AddComponentParameter(19, "Variant", Variant.Filled);
                versions.AddComponentParameter(20, "ChildContent", (RenderFragment)(chip => chip.AddContent(21, selected.LatestVersion)));
                versions.CloseComponent();
            }
            else if (selected.IsUpToDate)
            {
                versions.OpenComponent<MudChip<string>>(22);
                versions.AddComponentParameter(23, "Size", Size.Small);
                versions.AddComponentParameter(24, "Color", Color.Success);
                versions.AddComponentParameter(25, "Variant", Variant.Filled);
                versions.AddComponentParameter(26, "ChildContent", (RenderFragment)(chip => chip.AddContent(27, "up to date")));
                versions.CloseComponent();
            }
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// The header row is raw markup and the body is built element by element. Each loop iteration
    /// reuses the same sequence numbers for its row.
    /// </summary>
    private void RenderDetailsProjects(RenderTreeBuilder builder, NugetGroupModel selected)
    {
        builder.OpenComponent<MudSimpleTable>(0);
        builder.AddComponentParameter(1, "Dense", true);
        builder.AddComponentParameter(2, "Hover", true);
        builder.AddComponentParameter(3, "Elevation", 0);
        builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(table =>
        {
            table.AddMarkupContent(5, "<thead><tr><th>Project</th><th>Version</th><th>Ref</th></tr></thead>");
            table.OpenElement(6, "tbody");
            foreach (var p in selected.Projects)
            {
                table.OpenElement(7, "tr");

                table.OpenElement(8, "td");
                table.OpenComponent<MudStack>(9);
                table.AddComponentParameter(10, "Spacing", 0);
                table.AddComponentParameter(11, "ChildContent", (RenderFragment)(cell =>
                {
                    cell.OpenComponent<MudText>(12);
                    cell.AddComponentParameter(13, "Typo", Typo.body2);
                    cell.AddComponentParameter(14, "ChildContent", (RenderFragment)(t => t.AddContent(15, p.ProjectName)));
                    cell.CloseComponent();

                    cell.OpenComponent<MudText>(16);
                    cell.AddComponentParameter(17, "Typo", Typo.caption);
                    cell.AddComponentParameter(18, "Style", "opacity:0.6;");
                    cell.AddComponentParameter(19, "ChildContent", (RenderFragment)(t => t.AddContent(20, p.RelativePath)));
                    cell.CloseComponent();
                }));
                table.CloseComponent();
                table.CloseElement();

                table.OpenElement(21, "td");
                // Highlights the project version as a warning only for recognised packages whose
                // project version differs from the known latest. For example, latest 2.1.0 with a
                // project at 2.0.3 shows 2.0.3 in warning colour.
                if (p.CurrentVersion != null && selected.LatestVersion != null
                    && p.CurrentVersion != selected.LatestVersion && selected.IsOurs)
                {
                    table.OpenComponent<MudText>(22);
                    table.AddComponentParameter(23, "Typo", Typo.body2);
                    table.AddComponentParameter(24, "Color", Color.Warning);
                    table.AddComponentParameter(25, "ChildContent", (RenderFragment)(t => t.AddContent(26, p.CurrentVersion)));
                    table.CloseComponent();
                }
                else
                {
                    table.OpenComponent<MudText>(27);
                    table.AddComponentParameter(28, "Typo", Typo.body2);
                    // A project reference without a version shows a dash.
                    table.AddComponentParameter(29, "ChildContent", (RenderFragment)(t => t.AddContent(30, p.CurrentVersion ?? "—")));
                    table.CloseComponent();
                }
                table.CloseElement();

                table.OpenElement(31, "td");
                table.OpenComponent<MudChip<string>>(32);
                table.AddComponentParameter(33, "Size", Size.Small);
                // Direct references are highlighted, and only their project ids are passed to the
                // update.
                table.AddComponentParameter(34, "Color", p.IsDirect ? Color.Primary : Color.Default);
                table.AddComponentParameter(35, "Variant", Variant.Text);
                table.AddComponentParameter(36, "ChildContent", (RenderFragment)(chip => chip.AddContent(37, p.IsDirect ? "direct" : "transitive")));
                table.CloseComponent();
                table.CloseElement();

                table.CloseElement();
            }
            table.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Shows at most the first 20 versions, in the order NugetRepository returned them; versions
    /// any project currently uses are filled in primary colour. For example, 35 versions give 20
    /// chips plus "+15 more".
    /// </summary>
    private void RenderAvailableVersions(RenderTreeBuilder builder, NugetGroupModel selected)
    {
        builder.OpenComponent<MudDivider>(0);
        builder.CloseComponent();

        builder.OpenComponent<MudText>(1);
        builder.AddComponentParameter(2, "Typo", Typo.subtitle2);
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(t =>
        {
            t.AddContent(4, "Available versions (");
            t.AddContent(5, _availableVersions.Count);
            t.AddContent(6, ")");
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudStack>(7);
        builder.AddComponentParameter(8, "Row", true);
        builder.AddComponentParameter(9, "Spacing", 1);
        builder.AddComponentParameter(10, "Style", "flex-wrap:wrap;");
        builder.AddComponentParameter(11, "ChildContent", (RenderFragment)(list =>
        {
            foreach (var v in _availableVersions.Take(20))
            {
                var isCurrent = selected.CurrentVersions.Any(cv => cv.Version == v.Version);
                list.OpenComponent<MudChip<string>>(12);
                list.AddComponentParameter(13, "Size", Size.Small);
                list.AddComponentParameter(14, "Variant", isCurrent ? Variant.Filled : Variant.Outlined);
                list.AddComponentParameter(15, "Color", isCurrent ? Color.Primary : Color.Default);
                list.AddComponentParameter(16, "ChildContent", (RenderFragment)(chip => chip.AddContent(17, v.Version)));
                list.CloseComponent();
            }

            if (_availableVersions.Count > 20)
            {
                list.OpenComponent<MudText>(18);
                list.AddComponentParameter(19, "Typo", Typo.caption);
                list.AddComponentParameter(20, "Style", "opacity:0.6;");
                list.AddComponentParameter(21, "ChildContent", (RenderFragment)(t =>
                {
                    t.AddContent(22, "+");
                    t.AddContent(23, _availableVersions.Count - 20);
                    t.AddContent(24, " more");
                }));
                list.CloseComponent();
            }
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// One row of the current-versions summary: a version string and how many projects use it.
    /// </summary>
    public record VersionCount(string Version, int ProjectCount);

    /// <summary>
    /// One project that references the package, with its path relative to the repository where
    /// possible and the version it references (which may be null).
    /// </summary>
    public record ProjectRefInfo(
        string ProjectName, 
        string CsprojPath, 
        string RelativePath,
        string? CurrentVersion, 
        bool IsDirect, 
        long ProjectId);

    /// <summary>
    /// View model for one package group. Every property is init-only except IsSelected, which the
    /// checkboxes change.
    /// </summary>
    public class NugetGroupModel
    {
        public string PackageName { get; init; } = "";
        public bool IsOurs { get; init; }
        public string? LatestVersion { get; init; }
        public string? RepositoryName { get; init; }
        public List<VersionCount> CurrentVersions { get; init; } = new();
        public List<ProjectRefInfo> Projects { get; init; } = new();
        public List<long> DirectProjectIds { get; init; } = new();
        public bool IsUpToDate { get; init; }
        public bool IsSelected { get; set; }

        /// <summary>
        /// Updatable means: recognised package, latest version known, and not up to date. When this
        /// is true, LatestVersion is non-null, which UpdateSelected relies on.
        /// </summary>
        public bool IsUpdatable => IsOurs && !IsUpToDate && LatestVersion != null;
        public int TotalProjectCount => Projects.Count;
    }

    /// <summary>
    /// Clears the selection and the available versions before reloading. The reload creates new
    /// models, and the old _selected would no longer match any row by reference.
    /// </summary>
    private void Refresh()
    {
        _selected = null;
        _availableVersions = new();
        LoadData();
    }

    /// <summary>
    /// Group keys use the casing of the first entry seen in each group. Sorting puts recognised
    /// packages first, updatable ones first within those, then orders by name without regard to
    /// case.
    /// </summary>
    private void LoadData()
    {
        _loading = true;
        _allSelected = false;
        try
        {
            _groups = Db.GetAllReferencedPackages()
                .GroupBy(p => p.PackageName, StringComparer.OrdinalIgnoreCase)
                .Select(g => BuildGroupModel(g.Key, g.ToList()))
                .OrderByDescending(g => g.IsOurs)
                .ThenByDescending(g => g.IsUpdatable)
                .ThenBy(g => g.PackageName, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        finally
        {
            _loading = false;
        }
    }

    /// <summary>
    /// Builds one group from the database entries for a single package name. The repository name
    /// comes from the first entry whose version has a non-null repository. Project references are
    /// fetched separately from the database, and each project's path is made relative to its
    /// repository.
    /// </summary>
    private NugetGroupModel BuildGroupModel(string packageName, List<PackageSummary> entries)
    {
        var isOurs = NugetRepo.IsOurPackage(packageName);
        var latestVersion = isOurs ? NugetRepo.GetLatestVersion(packageName) : null;

        string? repoName = null;
        foreach (var sample in entries)
        {
            if (sample.Version != null)
            {
                repoName = Db.GetPackageRepository(packageName, sample.Version);
                if (repoName != null) break;
            }
        }

        // Entries without a version are left out of the version summary, but their projects still
        // appear through GetProjectsReferencingPackage.
        var versions = entries
            .Where(e => e.Version != null)
            .Select(e => new VersionCount(e.Version!, e.ProjectCount))
            .ToList();

        var projectRefs = Db.GetProjectsReferencingPackage(packageName);
        var projects = projectRefs.Select(t => new ProjectRefInfo(
            t.project.ProjectName,
            t.project.CsprojPath,
            MakeRelativePath(t.project.CsprojPath, t.project.RepositoryName),
            t.version,
            t.isDirect,
            t.project.Id)).ToList();

        // Keeps each direct project id once. These ids drive both the toolbar project count and
        // the update call.
        var directIds = projects.Where(p => p.IsDirect).Select(p => p.ProjectId).Distinct().ToList();

        // Up to date requires a known latest version that every versioned entry matches. When no
        // entry has a version, All returns true, so the group counts as up to date. A group with
        // versions 2.0.0 and 2.1.0 against latest 2.1.0 is not up to date.
        var isUpToDate = latestVersion != null && versions.All(v => v.Version == latestVersion);

        return new NugetGroupModel
        {
            PackageName = packageName,
            IsOurs = isOurs,
            LatestVersion = latestVersion,
            RepositoryName = repoName,
            CurrentVersions = versions,
            Projects = projects,
            DirectProjectIds = directIds,
            IsUpToDate = isUpToDate
        };
    }

    /// <summary>
    /// Clicks without an item are ignored. Available versions are fetched synchronously, and only
    /// for recognised packages.
    /// </summary>
    private void OnRowClick(TableRowClickEventArgs<NugetGroupModel> args)
    {
        if (args.Item == null) return;
        _selected = args.Item;
        _availableVersions = _selected.IsOurs
            ? NugetRepo.GetAvailableVersions(_selected.PackageName)
            : new List<NugetVersionInfo>();
    }

    /// <summary>
    /// Matches by reference, so a model kept from before a reload never highlights a row.
    /// </summary>
    private string RowClass(NugetGroupModel item, int _)
        => ReferenceEquals(item, _selected) ? "mud-theme-primary" : "";

    /// <summary>
    /// Strips the parent folder of the repository's disk path, so the result keeps the repository
    /// folder's own name. For example, DiskPath "/src/app/" is trimmed to "/src/app", whose parent
    /// is "/src"; "/src/app/lib/Lib.csproj" then becomes "app/lib/Lib.csproj". In every fallback
    /// case the original, unnormalised path is returned.
    /// </summary>
    private string MakeRelativePath(string csprojPath, string? repositoryName)
    {
        if (repositoryName == null) return csprojPath;
        var repo = Db.GetRepository(repositoryName);
        if (repo?.DiskPath == null) return csprojPath;
        var repoRoot = Path.GetDirectoryName(
            repo.DiskPath.Replace('/', Path.DirectorySeparatorChar)
                .TrimEnd(Path.DirectorySeparatorChar));
        if (repoRoot == null) return csprojPath;
        var normalized = csprojPath.Replace('/', Path.DirectorySeparatorChar);
        // The prefix test is a case-insensitive string comparison. The slice skips one extra
        // character to drop the separator that follows the root.
        return normalized.StartsWith(repoRoot, StringComparison.OrdinalIgnoreCase)
            ? normalized[(repoRoot.Length + 1)..]
            : csprojPath;
    }

    /// <summary>
    /// Changes only updatable groups that pass the current filters. Hidden groups keep their
    /// selection and are still included by UpdateSelected.
    /// </summary>
    private void ToggleSelectAll(bool value)
    {
        _allSelected = value;
        foreach (var g in FilteredGroups)
        {
            if (g.IsUpdatable)
                g.IsSelected = value;
        }
    }

    /// <summary>
    /// Takes its snapshot from all groups, not only the filtered ones, and keeps just those both
    /// selected and updatable. Packages are updated one after another, and each call gets only that
    /// group's direct project ids. The counts and errors are summed across all calls for one final
    /// snackbar.
    /// </summary>
    private async Task UpdateSelected()
    {
        var selected = _groups.Where(g => g.IsSelected && g.IsUpdatable).ToList();
        if (selected.Count == 0) return;

        _updating = true;
        // Forces a render before the first await, so the spinner and disabled buttons show while
        // the first package updates.
        StateHasChanged();

        int totalUpdated = 0, totalFailed = 0;
        var allErrors = new List<string>();

        try
        {
            foreach (var group in selected)
            {
                var result = await UpdateService.UpdatePackageVersionAsync(
                    group.PackageName, 
                    group.LatestVersion!, 
                    group.DirectProjectIds);
                totalUpdated += result.Updated;
                totalFailed += result.Failed;
                allErrors.AddRange(result.Errors);
            }

            if (totalFailed == 0)
                Snackbar.Add($"Updated {totalUpdated} project(s) across {selected.Count} package(s)", Severity.Success);
            else
                Snackbar.Add($"Updated {totalUpdated}, failed {totalFailed}. {string.Join("; ", allErrors.Take(3))}", 
                    Severity.Warning);

            // A successful run reloads the list so the updated versions show. The selection is
            // cleared because the reload replaces every model.
            _selected = null;
            _availableVersions = new();
            LoadData();
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Update failed: {ex.Message}", Severity.Error);
        }
        finally
        {
            // Always runs, so the update and refresh buttons become usable again whether the batch
            // succeeded, partly failed or threw.
            _updating = false;
            StateHasChanged();
        }
    }
}
