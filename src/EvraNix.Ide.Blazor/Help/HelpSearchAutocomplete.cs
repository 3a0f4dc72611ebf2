/*
 * A MudBlazor autocomplete that looks up types and members through a SymbolHelpService and reports
 * the user's pick to the parent through one of two callbacks. After each debounced keystroke,
 * SearchAsync runs both service searches on the thread pool, keeps up to 15 hits of each, and puts
 * types before members. The hits become HelpItem rows that the item template draws with a kind
 * icon, a name, the owner and a one-line description. OnItemSelected sends a type pick to
 * OnSymbolSelected as its symbol id and a member pick to OnMemberSelected as its stored search
 * result. HelpService is used without a null check, so it must be set before any search runs.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;
using EvraNix.CSharp.Services;

namespace EvraNix.Ide.Blazor.Help;

public class HelpSearchAutocomplete : ComponentBase
{
    /// <summary>
    /// Shared by the type branch and the member branch of the item template, so both kinds of row
    /// look the same.
    /// </summary>
    private const string IconStyle = "vertical-align:middle;margin-right:4px;opacity:0.6;";
    private const string OwnerStyle = "opacity:0.45;margin-left:6px;";
    private const string DescriptionStyle = "opacity:0.35;font-style:italic;";

    /// <summary>
    /// Raised with the SymbolId of a chosen type row only.
    /// </summary>
    [Parameter]
    public EventCallback<long> OnSymbolSelected { get; set; }

    /// <summary>
    /// Raised with the MemberSearchResult that SearchAsync stored on a chosen member row.
    /// </summary>
    [Parameter]
    public EventCallback<SymbolHelpService.MemberSearchResult> OnMemberSelected { get; set; }

    [Parameter]
    public SymbolHelpService? HelpService { get; set; }

    /// <summary>
    /// The render tree is written by hand, so each sequence number must stay a distinct constant
    /// tied to its place in the code. The renderer uses these numbers to match frames between
    /// renders, so reusing or computing one would break that matching.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudAutocomplete<HelpItem>>(0);
        builder.AddComponentParameter(1, "SearchFunc", new Func<string, CancellationToken, Task<IEnumerable<HelpItem>>>(SearchAsync));
        builder.AddComponentParameter(2, "ValueChanged", EventCallback.Factory.Create<HelpItem>(this, OnItemSelected));
        // Sets the text shown in the box after a pick; a null item, such as after a reset, shows
        // an empty string.
        builder.AddComponentParameter(3, "ToStringFunc", new Func<HelpItem, string>(item => item?.DisplayName ?? ""));
        builder.AddComponentParameter(4, "Placeholder", "Search types and members...");
        builder.AddComponentParameter(5, "Variant", Variant.Outlined);
        builder.AddComponentParameter(6, "AdornmentIcon", Icons.Material.Filled.Search);
        builder.AddComponentParameter(7, "Adornment", Adornment.Start);
        builder.AddComponentParameter(8, "DebounceInterval", 250);
        builder.AddComponentParameter(9, "MinCharacters", 2);
        // SearchAsync returns at most 15 types plus 15 members, which fits exactly within this
        // limit of 30.
        builder.AddComponentParameter(10, "MaxItems", 30);
        builder.AddComponentParameter(11, "Dense", true);
        builder.AddComponentParameter(12, "Immediate", true);
        // Clearing the text can set the value to null; OnItemSelected returns early on a null
        // item.
        builder.AddComponentParameter(13, "ResetValueOnEmptyText", true);
        builder.AddComponentParameter(14, "SelectValueOnTab", true);
        builder.AddComponentParameter(15, "Class", "mb-4");
        // Type rows show the simple name and then the full name. Member rows show the signature
        // and then "in" with the owner's full name.
        builder.AddAttribute(16, "ItemTemplate", (RenderFragment<HelpItem>)(context => itemBuilder =>
        {
            itemBuilder.OpenElement(17, "div");
            itemBuilder.AddAttribute(18, "style", "font-family:monospace;font-size:0.85rem;white-space:nowrap;overflow:hidden;text-overflow:ellipsis;");
            if (context.IsType)
            {
                itemBuilder.OpenComponent<MudIcon>(19);
                itemBuilder.AddComponentParameter(20, "Icon", KindIcon(context.Kind));
                itemBuilder.AddComponentParameter(21, "Size", Size.Small);
                itemBuilder.AddComponentParameter(22, "Style", IconStyle);
                itemBuilder.CloseComponent();
                // Adds whitespace between the icon and the spans, as a Razor template would.
                itemBuilder.AddMarkupContent(23, "\n                ");
                itemBuilder.OpenElement(24, "span");
                itemBuilder.AddContent(25, context.SimpleName);
                itemBuilder.CloseElement();
                itemBuilder.AddMarkupContent(26, "\n                ");
                itemBuilder.OpenElement(27, "span");
                itemBuilder.AddAttribute(28, "style", OwnerStyle);
                itemBuilder.AddContent(29, context.FullName);
                itemBuilder.CloseElement();
                // The description is optional; only its first line is shown, cut to 60 characters
                // by Truncate.
                if (context.Description != null)
                {
                    itemBuilder.OpenElement(30, "span");
                    itemBuilder.AddAttribute(31, "style", DescriptionStyle);
                    itemBuilder.AddContent(32, "\u2002— ");
                    itemBuilder.AddContent(33, Truncate(context.Description, 60));
                    itemBuilder.CloseElement();
                }
            }
            else
            {
                itemBuilder.OpenComponent<MudIcon>(34);
                itemBuilder.AddComponentParameter(35, "Icon", MemberKindIcon(context.Kind));
                itemBuilder.AddComponentParameter(36, "Size", Size.Small);
                itemBuilder.AddComponentParameter(37, "Style", IconStyle);
                itemBuilder.CloseComponent();
                itemBuilder.AddMarkupContent(38, "\n                ");
                itemBuilder.OpenElement(39, "span");
                itemBuilder.AddContent(40, context.Signature);
                itemBuilder.CloseElement();
                itemBuilder.AddMarkupContent(41, "\n                ");
                itemBuilder.OpenElement(42, "span");
                itemBuilder.AddAttribute(43, "style", OwnerStyle);
                itemBuilder.AddContent(44, "in ");
                itemBuilder.AddContent(45, context.FullName);
                itemBuilder.CloseElement();
                if (context.Description != null)
                {
                    itemBuilder.OpenElement(46, "span");
                    itemBuilder.AddAttribute(47, "style", DescriptionStyle);
                    itemBuilder.AddContent(48, "\u2002— ");
                    itemBuilder.AddContent(49, Truncate(context.Description, 60));
                    itemBuilder.CloseElement();
                }
            }
            itemBuilder.CloseElement();
        }));
        // Shown when the search returns no items.
        builder.AddAttribute(50, "NoItemsTemplate", (RenderFragment)(emptyBuilder =>
        {
            emptyBuilder.OpenComponent<MudText>(51);
            emptyBuilder.AddComponentParameter(52, "Typo", Typo.body2);
            emptyBuilder.AddComponentParameter(53, "Color", Color.Secondary);
            emptyBuilder.AddComponentParameter(54, "Class", "pa-2");
            emptyBuilder.AddAttribute(55, "ChildContent", (RenderFragment)(textBuilder =>
            {
                textBuilder.AddContent(56, "No results found");
            }));
            emptyBuilder.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Whitespace-only input returns no items and never reaches the service. The token passed to
    /// Task.Run only stops the work if it has not started yet, because the service calls themselves
    /// take no token. The list is filled inside the task and read only after the await, so no other
    /// code touches it at the same time.
    /// </summary>
    private async Task<IEnumerable<HelpItem>> SearchAsync(string value, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(value))
            return Array.Empty<HelpItem>();

        var items = new List<HelpItem>();

        await Task.Run(() =>
        {
            // Type hits come first in the list, up to the first 15 the service returns.
            var types = HelpService.SearchSymbols(value);
            foreach (var t in types.Take(15))
            {
                items.Add(new HelpItem(
                    IsType: true,
                    SimpleName: t.SimpleName,
                    FullName: t.FullName,
                    Kind: t.Kind,
                    Signature: null,
                    Description: t.Documentation,
                    SymbolId: t.SymbolId));
            }

            // Each member row keeps its MemberSearchResult so a later pick can hand it straight to
            // OnMemberSelected.
            var members = HelpService.SearchMembersByName(value);
            foreach (var m in members.Take(15))
            {
                items.Add(new HelpItem(
                    IsType: false,
                    SimpleName: m.MemberName,
                    FullName: m.OwnerFullName,
                    Kind: m.MemberKind,
                    Signature: m.Signature,
                    Description: m.Summary,
                    SymbolId: m.SymbolId,
                    MemberResult: m));
            }
        }, ct);

        return items;
    }

    /// <summary>
    /// A member row without a MemberResult raises neither callback.
    /// </summary>
    private async Task OnItemSelected(HelpItem? item)
    {
        if (item == null) return;

        if (item.IsType)
        {
            await OnSymbolSelected.InvokeAsync(item.SymbolId);
        }
        else if (item.MemberResult != null)
        {
            await OnMemberSelected.InvokeAsync(item.MemberResult);
        }
    }

    /// <summary>
    /// Strings must match exactly and are case-sensitive, so "Class" or an unknown kind falls back
    /// to the generic Code icon.
    /// </summary>
    private static string KindIcon(string kind) => kind switch
    {
        "class" or "record class" => Icons.Material.Filled.Class,
        "struct" or "record struct" => Icons.Material.Filled.ViewInAr,
        "interface" => Icons.Material.Filled.Api,
        "enum" => Icons.Material.Filled.FormatListNumbered,
        "delegate" => Icons.Material.Filled.CallSplit,
        _ => Icons.Material.Filled.Code
    };

    /// <summary>
    /// Uses the same exact matching as KindIcon; "constant" and "field" share one icon.
    /// </summary>
    private static string MemberKindIcon(string kind) => kind switch
    {
        "method" => Icons.Material.Filled.Functions,
        "property" => Icons.Material.Filled.Tune,
        "constructor" => Icons.Material.Filled.Add,
        "event" => Icons.Material.Filled.Bolt,
        "constant" or "field" => Icons.Material.Filled.DataObject,
        "operator" => Icons.Material.Filled.Calculate,
        _ => Icons.Material.Filled.Code
    };

    /// <summary>
    /// Trims leading whitespace, cuts at the first CR or LF, and then clips to maxLen. For example,
    /// "  Gets it.\nMore" gives "Gets it.". A 75-character first line gives its first 60 characters
    /// plus "...", 63 in all. The span avoids copies until the final ToString.
    /// </summary>
    private static string Truncate(string text, int maxLen)
    {
        var span = text.AsSpan().TrimStart();
        var nlIdx = span.IndexOfAny('\r', '\n');
        if (nlIdx >= 0) span = span[..nlIdx];
        if (span.Length <= maxLen) return span.ToString();
        return span[..maxLen].ToString() + "...";
    }

    /// <summary>
    /// One row for either kind: IsType picks the branch. Signature is null for types, and
    /// MemberResult is set only on member rows.
    /// </summary>
    public record HelpItem(
        bool IsType,
        string SimpleName,
        string FullName,
        string Kind,
        string? Signature,
        string? Description,
        long SymbolId,
        SymbolHelpService.MemberSearchResult? MemberResult = null)
    {
        /// <summary>
        /// A type shows its full name. A member with SimpleName "Add" and FullName "Foo.Bar" shows
        /// "Add (Foo.Bar)".
        /// </summary>
        public string DisplayName => IsType ? FullName : $"{SimpleName} ({FullName})";
    }
}
