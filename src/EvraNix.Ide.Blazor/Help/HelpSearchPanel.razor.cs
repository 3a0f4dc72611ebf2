/*
 * Renders a symbol-help search panel: a heading, a debounced search box, an optional progress bar,
 * and then either type and member result lists, a no-results alert or a starting prompt. The
 * component keeps no search state of its own. The query, the busy flag and both result lists come
 * in as parameters, and typing only raises OnSearchQueryChanged, so the parent must run the search
 * and pass new values back. Clicking a type row reports its SymbolId, and clicking a member row
 * reports the whole member result.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using EvraNix.CSharp.Services;
using MudBlazor;

namespace EvraNix.Ide.Blazor.Help;

/// <summary>
/// The markup is written by hand in BuildRenderTree. Each call site uses a fixed sequence number so
/// the renderer can match frames between renders; keep them constant and increasing when adding
/// elements.
/// </summary>
public class HelpSearchPanel : ComponentBase
{
    /// <summary>
    /// Bound to the text field's Value. The field does not write back here, so the shown text
    /// follows whatever the parent passes after OnSearchQueryChanged.
    /// </summary>
    [Parameter] public string SearchQuery { get; set; } = string.Empty;
    [Parameter] public bool IsSearching { get; set; }
    /// <summary>
    /// Both lists default to empty, so the Count checks in BuildRenderTree work before the parent
    /// supplies results.
    /// </summary>
    [Parameter] public List<SymbolHelpService.SearchResult> SymbolResults { get; set; } = new();
    [Parameter] public List<SymbolHelpService.MemberSearchResult> MemberResults { get; set; } = new();
    [Parameter] public EventCallback<string> OnSearchQueryChanged { get; set; }
    [Parameter] public EventCallback<long> OnSymbolSelected { get; set; }
    [Parameter] public EventCallback<SymbolHelpService.MemberSearchResult> OnMemberSelected { get; set; }

    /// <summary>
    /// Render order is heading, search box, optional progress bar, then exactly one of: the result
    /// lists, the no-results alert, the prompt, or nothing.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudText>(0);
        builder.AddComponentParameter(1, "Typo", Typo.h4);
        builder.AddComponentParameter(2, "Class", "mb-4");
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(b => b.AddContent(4, "Symbol Help")));
        builder.CloseComponent();

        builder.OpenComponent<MudTextField<string>>(6);
        builder.AddComponentParameter(7, "Value", SearchQuery);
        // Typed text goes through OnSearchTextChanged straight to the parent's callback; no
        // filtering happens in this component.
        builder.AddComponentParameter(8, "ValueChanged", EventCallback.Factory.Create<string>(this, OnSearchTextChanged));
        builder.AddComponentParameter(9, "Label", "Search types and members...");
        builder.AddComponentParameter(10, "Variant", Variant.Outlined);
        builder.AddComponentParameter(11, "Adornment", Adornment.Start);
        builder.AddComponentParameter(12, "AdornmentIcon", Icons.Material.Filled.Search);
        // With Immediate on and a 300 ms debounce, ValueChanged fires during typing but only after
        // a pause. Typing "List" quickly raises one query instead of four.
        builder.AddComponentParameter(13, "Immediate", true);
        builder.AddComponentParameter(14, "DebounceInterval", 300d);
        builder.AddComponentParameter(15, "Clearable", true);
        builder.AddComponentParameter(16, "Class", "mb-4");
        builder.CloseComponent();

        // The bar is added in addition to any results, so old results stay visible while a new
        // search runs.
        if (IsSearching)
        {
            builder.OpenComponent<MudProgressLinear>(17);
            builder.AddComponentParameter(18, "Indeterminate", true);
            builder.AddComponentParameter(19, "Class", "mb-4");
            builder.CloseComponent();
        }

        // Results take precedence: the alert and the prompt below are only considered when both
        // lists are empty.
        if (SymbolResults.Count > 0 || MemberResults.Count > 0)
        {
            if (SymbolResults.Count > 0)
            {
                builder.OpenComponent<MudText>(20);
                builder.AddComponentParameter(21, "Typo", Typo.subtitle2);
                builder.AddComponentParameter(22, "Class", "mb-1 mt-2");
                builder.AddAttribute(23, "ChildContent", (RenderFragment)(b =>
                {
                    b.AddContent(24, "Types (");
                    b.AddContent(25, SymbolResults.Count);
                    b.AddContent(26, ")");
                }));
                builder.CloseComponent();

                builder.OpenComponent<MudList<SymbolHelpService.SearchResult>>(28);
                builder.AddComponentParameter(29, "Dense", true);
                builder.AddComponentParameter(30, "Class", "mb-3");
                builder.AddAttribute(31, "ChildContent", (RenderFragment)(listBuilder =>
                {
                    // The loop reuses the same sequence numbers for every item. There is no key,
                    // so rows are matched to the previous render by position.
                    foreach (var symbol in SymbolResults)
                    {
                        listBuilder.OpenComponent<MudListItem<SymbolHelpService.SearchResult>>(32);
                        listBuilder.AddComponentParameter(33, "OnClick",
                            EventCallback.Factory.Create<MouseEventArgs>(this, () => OnSymbolSelected.InvokeAsync(symbol.SymbolId)));
                        listBuilder.AddComponentParameter(34, "Style", "padding-top:2px;padding-bottom:2px;");
                        listBuilder.AddAttribute(35, "ChildContent", (RenderFragment)(itemBuilder =>
                        {
                            itemBuilder.OpenElement(36, "div");
                            // nowrap with ellipsis keeps each row to one line even when the full
                            // name is long.
                            itemBuilder.AddAttribute(37, "style", "font-family:monospace;font-size:0.85rem;white-space:nowrap;overflow:hidden;text-overflow:ellipsis;");
                            itemBuilder.AddContent(38, symbol.SimpleName);
                            itemBuilder.AddMarkupContent(39, " ");
                            itemBuilder.OpenElement(40, "span");
                            itemBuilder.AddAttribute(41, "style", "opacity:0.45;");
                            itemBuilder.AddContent(42, symbol.FullName);
                            itemBuilder.CloseElement();
                            // The documentation suffix is added only when it has text, and
                            // FirstLine trims it to a single line so the row height stays fixed.
                            if (!string.IsNullOrEmpty(symbol.Documentation))
                            {
                                itemBuilder.OpenElement(43, "span");
                                itemBuilder.AddAttribute(44, "style", "opacity:0.35;font-style:italic;");
                                itemBuilder.AddContent(45, "\u2002— ");
                                itemBuilder.AddContent(46, FirstLine(symbol.Documentation));
                                itemBuilder.CloseElement();
                            }
                            itemBuilder.CloseElement();
                        }));
                        listBuilder.CloseComponent();
                    }
                }));
                builder.CloseComponent();
            }

            // The member list mirrors the type list, but the whole result object is passed on
            // click.
            if (MemberResults.Count > 0)
            {
                builder.OpenComponent<MudText>(47);
                builder.AddComponentParameter(48, "Typo", Typo.subtitle2);
                builder.AddComponentParameter(49, "Class", "mb-1 mt-2");
                builder.AddAttribute(50, "ChildContent", (RenderFragment)(b =>
                {
                    b.AddContent(51, "Members (");
                    b.AddContent(52, MemberResults.Count);
                    b.AddContent(53, ")");
                }));
                builder.CloseComponent();

                builder.OpenComponent<MudList<SymbolHelpService.MemberSearchResult>>(55);
                builder.AddComponentParameter(56, "Dense", true);
                builder.AddAttribute(57, "ChildContent", (RenderFragment)(listBuilder =>
                {
                    foreach (var member in MemberResults)
                    {
                        listBuilder.OpenComponent<MudListItem<SymbolHelpService.MemberSearchResult>>(58);
                        listBuilder.AddComponentParameter(59, "OnClick",
                            EventCallback.Factory.Create<MouseEventArgs>(this, () => OnMemberSelected.InvokeAsync(member)));
                        listBuilder.AddComponentParameter(60, "Style", "padding-top:2px;padding-bottom:2px;");
                        listBuilder.AddAttribute(61, "ChildContent", (RenderFragment)(itemBuilder =>
                        {
                            itemBuilder.OpenElement(62, "div");
                            itemBuilder.AddAttribute(63, "style", "font-family:monospace;font-size:0.85rem;white-space:nowrap;overflow:hidden;text-overflow:ellipsis;");
                            itemBuilder.AddContent(64, member.MemberName);
                            itemBuilder.AddMarkupContent(65, " ");
                            itemBuilder.OpenElement(66, "span");
                            itemBuilder.AddAttribute(67, "style", "opacity:0.45;");
                            itemBuilder.AddContent(68, member.Signature);
                            itemBuilder.CloseElement();
                            if (!string.IsNullOrEmpty(member.Summary))
                            {
                                itemBuilder.OpenElement(69, "span");
                                itemBuilder.AddAttribute(70, "style", "opacity:0.35;font-style:italic;");
                                itemBuilder.AddContent(71, "\u2002— ");
                                itemBuilder.AddContent(72, FirstLine(member.Summary));
                                itemBuilder.CloseElement();
                            }
                            itemBuilder.CloseElement();
                        }));
                        listBuilder.CloseComponent();
                    }
                }));
                builder.CloseComponent();
            }
        }
        else if (!IsSearching && !string.IsNullOrWhiteSpace(SearchQuery))
        {
            builder.OpenComponent<MudAlert>(73);
            builder.AddComponentParameter(74, "Severity", Severity.Info);
            builder.AddComponentParameter(75, "Class", "mt-4");
            builder.AddAttribute(76, "ChildContent", (RenderFragment)(b =>
            {
                b.AddContent(77, "No results found for \"");
                b.AddContent(78, SearchQuery);
                b.AddContent(79, "\"");
            }));
            builder.CloseComponent();
        }
        else if (string.IsNullOrWhiteSpace(SearchQuery))
        {
            builder.OpenComponent<MudText>(80);
            builder.AddComponentParameter(81, "Typo", Typo.body1);
            builder.AddComponentParameter(82, "Color", Color.Secondary);
            builder.AddComponentParameter(83, "Class", "mt-4");
            builder.AddAttribute(84, "ChildContent", (RenderFragment)(b =>
                b.AddContent(85, "Start typing to search for types, classes, interfaces, methods, and properties across all indexed NuGet packages.")));
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// A thin forwarder: the text field's ValueChanged needs a method on this component, and this
    /// one hands the value to the parent's callback.
    /// </summary>
    private Task OnSearchTextChanged(string value) => OnSearchQueryChanged.InvokeAsync(value);

    // Skip leading whitespace, then return the text up to the first line break.
    private static string FirstLine(string text)
    {
        var span = text.AsSpan().TrimStart();
        // For "\n  Gets the value.\r\nMore", TrimStart leaves "Gets the value.\r\nMore" and
        // IndexOfAny finds '\r' at index 15, so the result is "Gets the value.".
        var lineBreak = span.IndexOfAny('\r', '\n');
        // With no line break, the whole trimmed text is returned, including any trailing
        // whitespace.
        if (lineBreak >= 0)
            span = span[..lineBreak];
        return span.ToString();
    }
}
