/*
 * Builds the markup for the repository search page, reached at /repo-search or
 * /repo-search/{RepoName}, in one of two modes chosen by _selectedRepo. With no repository
 * selected it shows a debounced search box and then a grid of repository cards, a "none found"
 * message or a spinner, depending on _filteredRepos. With a repository selected it shows a back
 * button, a card with the repository's name, reindex control, remote link and paths, an optional
 * README panel, a filterable table of the repository's types and, when a type is chosen, its help
 * text. User actions go to OnSearchChanged, SelectRepo, ClearSelection, ReindexRepo,
 * OnSymbolRowClick and ClearSymbolDetail, which change these fields and so decide the next render.
 */
using System;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using EvraNix.Ide.Blazor;
using EvraNix.CSharp.Services;
using EvraNix.Ide.Blazor.Help;
using static EvraNix.CSharp.Services.SymbolIndexDb;

namespace EvraNix.Ide.Blazor.Help;
#nullable disable
[Route("/repo-search")]
[Route("/repo-search/{RepoName}")]
public partial class RepositorySearchPage : Microsoft.AspNetCore.Components.ComponentBase
{
    /// <summary>
    /// Each frame gets a fixed sequence number. Blazor's diff uses these numbers to match frames
    /// between renders, so they must stay constant per position and must not be computed at run
    /// time. Each nested RenderFragment lambda gets its own builder parameter, numbered by depth.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<MudBlazor.MudContainer>(0);
        __builder.AddComponentParameter(1, "MaxWidth", global::MudBlazor.MaxWidth.Large);
        __builder.AddComponentParameter(2, "Class", "pa-4");
        // The whole page is the container's child content, so every later element sits inside it.
        __builder.AddAttribute(3, "ChildContent", (RenderFragment)((__builder2) => {
            __builder2.OpenComponent<MudBlazor.MudText>(4);
            __builder2.AddComponentParameter(5, "Typo", global::MudBlazor.Typo.h4);
            __builder2.AddComponentParameter(6, "Class", "mb-4");
            __builder2.AddAttribute(7, "ChildContent", (RenderFragment)((__builder3) => {
                __builder3.AddContent(8, "Repository Search");
            }
            ));
            __builder2.CloseComponent();
            // Whitespace-only markup between components. It keeps the spacing of the page's
            // template and does not change the layout logic.
            __builder2.AddMarkupContent(9, "\n\n    ");
            // The search box is always present, in both modes, above the list or detail view.
            __builder2.OpenComponent<MudBlazor.MudTextField<string>>(10);
            // One-way value: the field shows _searchText, and edits reach the component only
            // through OnSearchChanged.
            __builder2.AddComponentParameter(11, "Value", _searchText);
            __builder2.AddComponentParameter(12, "Placeholder", "Search repositories...");
            __builder2.AddComponentParameter(13, "Variant", global::MudBlazor.Variant.Outlined);
            __builder2.AddComponentParameter(14, "Adornment", global::MudBlazor.Adornment.Start);
            __builder2.AddComponentParameter(15, "AdornmentIcon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M15.5 14h-.79l-.28-.27C15.41 12.59 16 11.11 16 9.5 16 5.91 13.09 3 9.5 3S3 5.91 3 9.5 5.91 16 9.5 16c1.61 0 3.09-.59 4.23-1.57l.27.28v.79l5 4.99L20.49 19l-4.99-5zm-6 0C7.01 14 5 11.99 5 9.5S7.01 5 9.5 5 14 7.01 14 9.5 11.99 14 9.5 14z\"/>");
            __builder2.AddComponentParameter(16, "Clearable", true);
            // MudBlazor measures DebounceInterval in milliseconds, so OnSearchChanged fires once
            // the user has paused for 250 ms, not on every keystroke.
            __builder2.AddComponentParameter(17, "DebounceInterval", 250d);
            // Passing this as the receiver makes Blazor re-render this component after
            // OnSearchChanged completes, so the filtered grid updates without an explicit
            // StateHasChanged.
            __builder2.AddComponentParameter(18, "ValueChanged", EventCallback.Factory.Create<string>(this, OnSearchChanged));
            __builder2.AddComponentParameter(19, "Class", "mb-4");
            __builder2.CloseComponent();

            // _selectedRepo alone picks the mode: non-null gives the detail view below, null gives
            // the repository list in the else branch.
            if (_selectedRepo != null)
            {
                // The back button calls ClearSelection, which returns the page to list mode.
                __builder2.OpenComponent<MudBlazor.MudButton>(20);
                __builder2.AddComponentParameter(21, "Variant", global::MudBlazor.Variant.Text);
                __builder2.AddComponentParameter(22, "StartIcon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M20 11H7.83l5.59-5.59L12 4l-8 8 8 8 1.41-1.41L7.83 13H20v-2z\"/>");
                __builder2.AddComponentParameter(23, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearSelection));
                __builder2.AddComponentParameter(24, "Class", "mb-2");
                __builder2.AddAttribute(25, "ChildContent", (RenderFragment)((__builder3) => {
                    __builder3.AddMarkupContent(26, "\n            Back to list\n        ");
                }
                ));
                __builder2.CloseComponent();

                // The header holds the repository name and its actions. The content area below
                // lists the remote URL and disk path.
                __builder2.OpenComponent<MudBlazor.MudCard>(27);
                __builder2.AddComponentParameter(28, "Class", "mb-4");
                __builder2.AddAttribute(29, "ChildContent", (RenderFragment)((__builder3) => {
                    __builder3.OpenComponent<MudBlazor.MudCardHeader>(30);
                    __builder3.AddAttribute(31, "CardHeaderContent", (RenderFragment)((__builder4) => {
                        __builder4.OpenComponent<MudBlazor.MudText>(32);
                        __builder4.AddComponentParameter(33, "Typo", global::MudBlazor.Typo.h5);
                        __builder4.AddAttribute(34, "ChildContent", (RenderFragment)((__builder5) => {
                            __builder5.AddContent(35, _selectedRepo.Name);
                        }
                        ));
                        __builder4.CloseComponent();
                    }
                    ));
                    // The header actions hold up to two controls, and each one appears only when
                    // the value it needs is present.
                    __builder3.AddAttribute(36, "CardHeaderActions", (RenderFragment)((__builder4) => {
                        // Reindexing needs the repository on disk, so the button is left out when
                        // DiskPath is null.
                        if (_selectedRepo.DiskPath != null)
                        {
                            // The Observable component receives IndexingService as its Source and
                            // renders the button as its child content. The button itself reads
                            // IndexingService directly for its state.
                            __builder4.OpenComponent<global::EvraNix.Observable.Blazor.Observable<CSharpIndexingService>>(37);
                            __builder4.AddComponentParameter(38, "Source", IndexingService);
                            __builder4.AddComponentParameter(39, "ChildContent", (RenderFragment<CSharpIndexingService>)((context) => (__builder5) => {
                                __builder5.OpenComponent<MudBlazor.MudButton>(40);
                                __builder5.AddComponentParameter(41, "Variant", global::MudBlazor.Variant.Outlined);
                                __builder5.AddComponentParameter(42, "Size", global::MudBlazor.Size.Small);
                                __builder5.AddComponentParameter(43, "StartIcon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M17.65 6.35C16.2 4.9 14.21 4 12 4c-4.42 0-7.99 3.58-7.99 8s3.57 8 7.99 8c3.73 0 6.84-2.55 7.73-6h-2.08c-.82 2.33-3.04 4-5.65 4-3.31 0-6-2.69-6-6s2.69-6 6-6c1.66 0 3.14.69 4.22 1.78L13 11h7V4l-2.35 2.35z\"/>");
                                // The button is disabled while indexing is running, so a second
                                // reindex cannot start until the current one finishes.
                                __builder5.AddComponentParameter(44, "Disabled", IndexingService.IsIndexing);
                                __builder5.AddComponentParameter(45, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ReindexRepo));
                                __builder5.AddAttribute(46, "ChildContent", (RenderFragment)((__builder6) => {
                                    // While indexing, the button label is a small indeterminate
                                    // spinner followed by ProgressStatus. Otherwise the label is
                                    // "Reindex".
                                    if (IndexingService.IsIndexing)
                                    {
                                        __builder6.OpenComponent<MudBlazor.MudProgressCircular>(47);
                                        __builder6.AddComponentParameter(48, "Size", global::MudBlazor.Size.Small);
                                        __builder6.AddComponentParameter(49, "Indeterminate", true);
                                        __builder6.AddComponentParameter(50, "Class", "mr-1");
                                        // The inline size shrinks the spinner to 16 by 16 pixels
                                        // so it fits inside the small button.
                                        __builder6.AddComponentParameter(51, "Style", "width:16px;height:16px;");
                                        __builder6.CloseComponent();
                                        __builder6.AddContent(52, IndexingService.ProgressStatus);
                                    }
                                    else
                                    {
                                        __builder6.AddMarkupContent(53, "Reindex\n");
                                    }
                                }
                                ));
                                __builder5.CloseComponent();
                            }
                            ));
                            __builder4.CloseComponent();
                        }

                        // The link button appears only when the repository has a remote URL. It
                        // opens that URL in a new browser tab because of Target "_blank".
                        if (_selectedRepo.GitRemoteUrl != null)
                        {
                            __builder4.OpenComponent<MudBlazor.MudIconButton>(54);
                            __builder4.AddComponentParameter(55, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M3.9 12c0-1.71 1.39-3.1 3.1-3.1h4V7H7c-2.76 0-5 2.24-5 5s2.24 5 5 5h4v-1.9H7c-1.71 0-3.1-1.39-3.1-3.1zM8 13h8v-2H8v2zm9-6h-4v1.9h4c1.71 0 3.1 1.39 3.1 3.1s-1.39 3.1-3.1 3.1h-4V17h4c2.76 0 5-2.24 5-5s-2.24-5-5-5z\"/>");
                            __builder4.AddComponentParameter(56, "Href", _selectedRepo.GitRemoteUrl);
                            __builder4.AddComponentParameter(57, "Target", "_blank");
                            __builder4.CloseComponent();
                        }
                    }
                    ));
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(58, "\n            ");
                    // The remote URL and the disk path are each shown as their own block caption,
                    // and only when non-null. A repository with neither gives an empty content
                    // area.
                    __builder3.OpenComponent<MudBlazor.MudCardContent>(59);
                    __builder3.AddAttribute(60, "ChildContent", (RenderFragment)((__builder4) => {
                        if (_selectedRepo.GitRemoteUrl != null)
                        {
                            __builder4.OpenComponent<MudBlazor.MudText>(61);
                            __builder4.AddComponentParameter(62, "Typo", global::MudBlazor.Typo.caption);
                            __builder4.AddComponentParameter(63, "Color", global::MudBlazor.Color.Secondary);
                            // display:block puts each caption on its own line instead of running
                            // the two together.
                            __builder4.AddComponentParameter(64, "Style", "display:block;");
                            __builder4.AddAttribute(65, "ChildContent", (RenderFragment)((__builder5) => {
                                __builder5.AddContent(66, _selectedRepo.GitRemoteUrl);
                            }
                            ));
                            __builder4.CloseComponent();
                        }
                        if (_selectedRepo.DiskPath != null)
                        {
                            __builder4.OpenComponent<MudBlazor.MudText>(67);
                            __builder4.AddComponentParameter(68, "Typo", global::MudBlazor.Typo.caption);
                            __builder4.AddComponentParameter(69, "Color", global::MudBlazor.Color.Tertiary);
                            __builder4.AddComponentParameter(70, "Style", "display:block;");
                            __builder4.AddAttribute(71, "ChildContent", (RenderFragment)((__builder5) => {
                                __builder5.AddContent(72, _selectedRepo.DiskPath);
                            }
                            ));
                            __builder4.CloseComponent();
                        }
                    }
                    ));
                    __builder3.CloseComponent();
                }
                ));
                __builder2.CloseComponent();

                // The README panel appears only when _readmeContent is non-null. The text is
                // rendered as markdown inside a collapsible panel capped at 500 pixels high.
                if (_readmeContent != null)
                {
                    __builder2.OpenComponent<MudBlazor.MudExpansionPanels>(73);
                    __builder2.AddComponentParameter(74, "Class", "mb-4");
                    __builder2.AddAttribute(75, "ChildContent", (RenderFragment)((__builder3) => {
                        __builder3.OpenComponent<MudBlazor.MudExpansionPanel>(76);
                        __builder3.AddComponentParameter(77, "Text", "README");
                        __builder3.AddComponentParameter(78, "IsInitiallyExpanded", "false");
                        __builder3.AddComponentParameter(79, "MaxHeight", 500);
                        __builder3.AddAttribute(80, "ChildContent", (RenderFragment)((__builder4) => {
                            __builder4.OpenComponent<MudBlazor.MudMarkdown>(81);
                            __builder4.AddComponentParameter(82, "Value", _readmeContent);
                            __builder4.CloseComponent();
                        }
                        ));
                        __builder3.CloseComponent();
                    }
                    ));
                    __builder2.CloseComponent();
                }

                // Three states: a non-empty list gives the heading, filter and table; an empty
                // list gives the "no indexed types" message; null gives nothing for this section.
                if (_repoSymbols != null && _repoSymbols.Count > 0)
                {
                    __builder2.OpenComponent<MudBlazor.MudText>(83);
                    __builder2.AddComponentParameter(84, "Typo", global::MudBlazor.Typo.h6);
                    __builder2.AddComponentParameter(85, "Class", "mb-2");
                    __builder2.AddAttribute(86, "ChildContent", (RenderFragment)((__builder3) => {
                        // The heading counts every symbol in _repoSymbols, not just the filtered
                        // rows, e.g. "Types (12)" even when the filter leaves three rows.
                        __builder3.AddContent(87, "Types (");
                        __builder3.AddContent(88, _repoSymbols.Count);
                        __builder3.AddContent(89, ")");
                    }
                    ));
                    __builder2.CloseComponent();

                    // Unlike the repository search box, this filter is bound both ways through
                    // _typeFilter. It has no debounce.
                    __builder2.OpenComponent<MudBlazor.MudTextField<string>>(90);
                    __builder2.AddComponentParameter(91, "Placeholder", "Filter types...");
                    __builder2.AddComponentParameter(92, "Variant", global::MudBlazor.Variant.Outlined);
                    __builder2.AddComponentParameter(93, "Adornment", global::MudBlazor.Adornment.Start);
                    __builder2.AddComponentParameter(94, "AdornmentIcon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M10 18h4v-2h-4v2zM3 6v2h18V6H3zm3 7h12v-2H6v2z\"/>");
                    __builder2.AddComponentParameter(95, "Clearable", true);
                    // Immediate makes the field push its value on each keystroke instead of
                    // waiting for the field to lose focus.
                    __builder2.AddComponentParameter(96, "Immediate", true);
                    __builder2.AddComponentParameter(97, "Class", "mb-3");
                    __builder2.AddComponentParameter(98, "Value", _typeFilter);
                    // The callback only stores the text. Because this is its receiver, the
                    // component re-renders afterwards, and the table picks up a new
                    // FilteredSymbols.
                    __builder2.AddComponentParameter(99, "ValueChanged", EventCallback.Factory.Create<string>(this, __value => { _typeFilter = __value; }));
                    __builder2.CloseComponent();

                    // Rows come from FilteredSymbols rather than _repoSymbols, so the filter above
                    // controls which rows appear.
                    __builder2.OpenComponent<MudBlazor.MudTable<SymbolRow>>(100);
                    __builder2.AddComponentParameter(101, "Items", FilteredSymbols);
                    __builder2.AddComponentParameter(102, "Dense", true);
                    __builder2.AddComponentParameter(103, "Hover", true);
                    // Breakpoint None keeps the normal column layout at every screen width instead
                    // of switching to MudBlazor's stacked small-screen layout.
                    __builder2.AddComponentParameter(104, "Breakpoint", global::MudBlazor.Breakpoint.None);
                    __builder2.AddComponentParameter(105, "RowClass", "cursor-pointer");
                    // Clicking any row calls OnSymbolRowClick with that row's SymbolRow, which can
                    // fill in the help viewer below the table.
                    __builder2.AddComponentParameter(106, "OnRowClick", EventCallback.Factory.Create<TableRowClickEventArgs<SymbolRow>>(this, OnSymbolRowClick));
                    // The four header cells must stay in the same order as the four cells in
                    // RowTemplate: kind, name, package, description.
                    __builder2.AddAttribute(107, "HeaderContent", (RenderFragment)((__builder3) => {
                        __builder3.OpenComponent<MudBlazor.MudTh>(108);
                        __builder3.AddAttribute(109, "ChildContent", (RenderFragment)((__builder4) => {
                            __builder4.AddContent(110, "Kind");
                        }
                        ));
                        __builder3.CloseComponent();
                        __builder3.AddMarkupContent(111, "\n                    ");
                        __builder3.OpenComponent<MudBlazor.MudTh>(112);
                        __builder3.AddAttribute(113, "ChildContent", (RenderFragment)((__builder4) => {
                            __builder4.AddContent(114, "Name");
                        }
                        ));
                        __builder3.CloseComponent();
                        __builder3.AddMarkupContent(115, "\n                    ");
                        __builder3.OpenComponent<MudBlazor.MudTh>(116);
                        __builder3.AddAttribute(117, "ChildContent", (RenderFragment)((__builder4) => {
                            __builder4.AddContent(118, "Package");
                        }
                        ));
                        __builder3.CloseComponent();
                        __builder3.AddMarkupContent(119, "\n                    ");
                        __builder3.OpenComponent<MudBlazor.MudTh>(120);
                        __builder3.AddAttribute(121, "ChildContent", (RenderFragment)((__builder4) => {
                            __builder4.AddContent(122, "Description");
                        }
                        ));
                        __builder3.CloseComponent();
                    }
                    ));
                    // The template runs once per row, with context bound to that row's SymbolRow.
                    __builder2.AddAttribute(123, "RowTemplate", (RenderFragment<SymbolRow>)((context) => (__builder3) => {
                        __builder3.OpenComponent<MudBlazor.MudTd>(124);
                        __builder3.AddAttribute(125, "ChildContent", (RenderFragment)((__builder4) => {
                            __builder4.OpenComponent<MudBlazor.MudChip<string>>(126);
                            __builder4.AddComponentParameter(127, "Size", global::MudBlazor.Size.Small);
                            __builder4.AddComponentParameter(128, "Variant", global::MudBlazor.Variant.Text);
                            // KindColor maps each symbol kind to a chip color, so kinds can be
                            // told apart at a glance.
                            __builder4.AddComponentParameter(129, "Color", KindColor(context.Kind));
                            __builder4.AddAttribute(130, "ChildContent", (RenderFragment)((__builder5) => {
                                __builder5.AddContent(131, context.Kind);
                            }
                            ));
                            __builder4.CloseComponent();
                        }
                        ));
                        __builder3.CloseComponent();
                        __builder3.AddMarkupContent(132, "\n                    ");
                        __builder3.OpenComponent<MudBlazor.MudTd>(133);
                        __builder3.AddAttribute(134, "ChildContent", (RenderFragment)((__builder4) => {
                            __builder4.OpenComponent<MudBlazor.MudText>(135);
                            __builder4.AddComponentParameter(136, "Typo", global::MudBlazor.Typo.body2);
                            // Full names use a monospace font so qualified type names stay easy to
                            // read.
                            __builder4.AddComponentParameter(137, "Style", "font-family:monospace;");
                            __builder4.AddAttribute(138, "ChildContent", (RenderFragment)((__builder5) => {
                                __builder5.AddContent(139, context.FullName);
                            }
                            ));
                            __builder4.CloseComponent();
                        }
                        ));
                        __builder3.CloseComponent();
                        __builder3.AddMarkupContent(140, "\n                    ");
                        __builder3.OpenComponent<MudBlazor.MudTd>(141);
                        __builder3.AddAttribute(142, "ChildContent", (RenderFragment)((__builder4) => {
                            __builder4.OpenComponent<MudBlazor.MudText>(143);
                            __builder4.AddComponentParameter(144, "Typo", global::MudBlazor.Typo.caption);
                            __builder4.AddAttribute(145, "ChildContent", (RenderFragment)((__builder5) => {
                                __builder5.AddContent(146, context.PackageName);
                            }
                            ));
                            __builder4.CloseComponent();
                        }
                        ));
                        __builder3.CloseComponent();
                        __builder3.AddMarkupContent(147, "\n                    ");
                        __builder3.OpenComponent<MudBlazor.MudTd>(148);
                        __builder3.AddAttribute(149, "ChildContent", (RenderFragment)((__builder4) => {
                            __builder4.OpenComponent<MudBlazor.MudText>(150);
                            __builder4.AddComponentParameter(151, "Typo", global::MudBlazor.Typo.caption);
                            __builder4.AddComponentParameter(152, "Color", global::MudBlazor.Color.Secondary);
                            __builder4.AddAttribute(153, "ChildContent", (RenderFragment)((__builder5) => {
                                // Truncate shortens the documentation to 80 characters so long
                                // descriptions do not widen the table.
                                __builder5.AddContent(154, Truncate(context.Documentation, 80));
                            }
                            ));
                            __builder4.CloseComponent();
                        }
                        ));
                        __builder3.CloseComponent();
                    }
                    ));
                    __builder2.CloseComponent();
                }
                else if (_repoSymbols != null)
                {
                    // Shown only when _repoSymbols is an empty list. A null list shows nothing, as
                    // the first test already failed.
                    __builder2.OpenComponent<MudBlazor.MudText>(155);
                    __builder2.AddComponentParameter(156, "Color", global::MudBlazor.Color.Secondary);
                    __builder2.AddAttribute(157, "ChildContent", (RenderFragment)((__builder3) => {
                        __builder3.AddContent(158, "No indexed types in this repository.");
                    }
                    ));
                    __builder2.CloseComponent();
                }

                // The help viewer appears below the table only when _selectedSymbolMarkdown is
                // non-null. Its back action calls ClearSymbolDetail, and the table stays on screen
                // meanwhile.
                if (_selectedSymbolMarkdown != null)
                {
                    __builder2.OpenComponent<EvraNix.Ide.Blazor.Help.HelpContentViewer>(159);
                    __builder2.AddComponentParameter(160, "SymbolName", _selectedSymbolName);
                    __builder2.AddComponentParameter(161, "HelpMarkdown", _selectedSymbolMarkdown);
                    __builder2.AddComponentParameter(162, "OnBackClicked", EventCallback.Factory.Create(this, ClearSymbolDetail));
                    __builder2.CloseComponent();
                }
            }
            else
            {
                // In list mode, the section depends on _filteredRepos: a non-empty list gives the
                // grid, an empty list gives a hint, and null gives a spinner.
                if (_filteredRepos != null && _filteredRepos.Count > 0)
                {
                    __builder2.OpenComponent<MudBlazor.MudGrid>(163);
                    __builder2.AddAttribute(164, "ChildContent", (RenderFragment)((__builder3) => {
                        // Each filtered repository gets one grid item holding a clickable card.
                        foreach (var item in _filteredRepos)
                        {
                            __builder3.OpenComponent<MudBlazor.MudItem>(165);
                            // MudGrid rows are 12 columns wide, so widths of 12, 6 and 4 give one
                            // card per row on extra-small screens, two on small screens and three
                            // from medium up.
                            __builder3.AddComponentParameter(166, "xs", 12);
                            __builder3.AddComponentParameter(167, "sm", 6);
                            __builder3.AddComponentParameter(168, "md", 4);
                            __builder3.AddAttribute(169, "ChildContent", (RenderFragment)((__builder4) => {
                                __builder4.OpenComponent<MudBlazor.MudCard>(170);
                                __builder4.AddComponentParameter(171, "Class", "cursor-pointer");
                                __builder4.AddComponentParameter(172, "Style", "height:100%;");
                                // C# gives each foreach pass a fresh item variable, so each card's
                                // lambda selects its own repository by Stats.Name.
                                __builder4.AddComponentParameter(173, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectRepo(item.Stats.Name)));
                                __builder4.AddAttribute(174, "ChildContent", (RenderFragment)((__builder5) => {
                                    __builder5.OpenComponent<MudBlazor.MudCardHeader>(175);
                                    __builder5.AddAttribute(176, "CardHeaderContent", (RenderFragment)((__builder6) => {
                                        __builder6.OpenComponent<MudBlazor.MudText>(177);
                                        __builder6.AddComponentParameter(178, "Typo", global::MudBlazor.Typo.h6);
                                        __builder6.AddAttribute(179, "ChildContent", (RenderFragment)((__builder7) => {
                                            __builder7.AddContent(180, item.Stats.Name);
                                        }
                                        ));
                                        __builder6.CloseComponent();
                                    }
                                    ));
                                    __builder5.CloseComponent();
                                    __builder5.AddMarkupContent(181, "\n                            ");
                                    __builder5.OpenComponent<MudBlazor.MudCardContent>(182);
                                    __builder5.AddAttribute(183, "ChildContent", (RenderFragment)((__builder6) => {
                                        // item.Repo may be null. In that case the remote URL line
                                        // is left out, while the stats chips below still render.
                                        if (item.Repo?.GitRemoteUrl != null)
                                        {
                                            __builder6.OpenComponent<MudBlazor.MudText>(184);
                                            __builder6.AddComponentParameter(185, "Typo", global::MudBlazor.Typo.caption);
                                            __builder6.AddComponentParameter(186, "Color", global::MudBlazor.Color.Secondary);
                                            __builder6.AddComponentParameter(187, "Class", "text-truncate");
                                            __builder6.AddAttribute(188, "ChildContent", (RenderFragment)((__builder7) => {
                                                __builder7.AddContent(189, item.Repo.GitRemoteUrl);
                                            }
                                            ));
                                            __builder6.CloseComponent();
                                        }
                                        __builder6.OpenComponent<MudBlazor.MudStack>(190);
                                        __builder6.AddComponentParameter(191, "Row", true);
                                        __builder6.AddComponentParameter(192, "Spacing", 2);
                                        __builder6.AddComponentParameter(193, "Class", "mt-2");
                                        __builder6.AddAttribute(194, "ChildContent", (RenderFragment)((__builder7) => {
                                            // Two outlined chips show the repository's indexed
                                            // counts, e.g. "42 types" and "310 members", taken
                                            // from Stats.SymbolCount and Stats.MemberCount.
                                            __builder7.OpenComponent<MudBlazor.MudChip<string>>(195);
                                            __builder7.AddComponentParameter(196, "Size", global::MudBlazor.Size.Small);
                                            __builder7.AddComponentParameter(197, "Variant", global::MudBlazor.Variant.Outlined);
                                            __builder7.AddComponentParameter(198, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M18 2H6c-1.1 0-2 .9-2 2v16c0 1.1.9 2 2 2h12c1.1 0 2-.9 2-2V4c0-1.1-.9-2-2-2zM6 4h5v8l-2.5-1.5L6 12V4z\"/>");
                                            __builder7.AddAttribute(199, "ChildContent", (RenderFragment)((__builder8) => {
                                                __builder8.AddContent(200, item.Stats.SymbolCount);
                                                __builder8.AddMarkupContent(201, " types\n                                    ");
                                            }
                                            ));
                                            __builder7.CloseComponent();
                                            __builder7.AddMarkupContent(202, "\n                                    ");
                                            __builder7.OpenComponent<MudBlazor.MudChip<string>>(203);
                                            __builder7.AddComponentParameter(204, "Size", global::MudBlazor.Size.Small);
                                            __builder7.AddComponentParameter(205, "Variant", global::MudBlazor.Variant.Outlined);
                                            __builder7.AddComponentParameter(206, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M18 4H6v2l6.5 6L6 18v2h12v-3h-7l5-5-5-5h7z\"/>");
                                            __builder7.AddAttribute(207, "ChildContent", (RenderFragment)((__builder8) => {
                                                __builder8.AddContent(208, item.Stats.MemberCount);
                                                __builder8.AddMarkupContent(209, " members\n                                    ");
                                            }
                                            ));
                                            __builder7.CloseComponent();
                                        }
                                        ));
                                        __builder6.CloseComponent();
                                    }
                                    ));
                                    __builder5.CloseComponent();
                                }
                                ));
                                __builder4.CloseComponent();
                            }
                            ));
                            __builder3.CloseComponent();
                        }
                    }
                    ));
                    __builder2.CloseComponent();
                }
                else if (_filteredRepos != null)
                {
                    // The list has loaded but matched nothing. The message points the user to the
                    // folder indexing command.
                    __builder2.OpenComponent<MudBlazor.MudText>(210);
                    __builder2.AddComponentParameter(211, "Color", global::MudBlazor.Color.Secondary);
                    __builder2.AddAttribute(212, "ChildContent", (RenderFragment)((__builder3) => {
                        __builder3.AddMarkupContent(213, "No repositories found. Use Symbol Help > Index Folder to scan a directory.");
                    }
                    ));
                    __builder2.CloseComponent();
                }
                else
                {
                    // _filteredRepos is still null, so a small indeterminate spinner is shown in
                    // place of the grid.
                    __builder2.OpenComponent<MudBlazor.MudProgressCircular>(214);
                    __builder2.AddComponentParameter(215, "Indeterminate", true);
                    __builder2.AddComponentParameter(216, "Size", global::MudBlazor.Size.Small);
                    __builder2.AddComponentParameter(217, "Class", "mt-4");
                    __builder2.CloseComponent();
                }
            }
        }
        ));
        __builder.CloseComponent();
    }
}
