/*
 * Tests the IDE's UI building blocks through rendered components: observable wrappers that
 * re-render on model changes, a draggable splitter, keyboard shortcuts routed through a JS module
 * to a search overlay, and a quarter-hour slot index with the navigator built on it. Most tests
 * render a component, drive it with simulated events or model changes on the renderer's
 * dispatcher, then assert on the markup. One test runs the shortcut script itself under Node
 * against a fake document.
 */
using System.Collections.ObjectModel;
using EvraNix.Blazor.Splitter;
using EvraNix.Ide.Blazor.Chat;
using EvraNix.Ide.Blazor.Search;
using EvraNix.Ide.Blazor.Shortcuts;
using EvraNix.Ide.Git;
using EvraNix.Ide.Repositories;
using EvraNix.Observable.Blazor;
using EvraNix.Teams;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace EvraNix.Ide.Tests;

public class UiFoundationTests : IdeTestContext
{
    /// <summary>
    /// Builds a repository entity whose Id and Name come from the same string, so each entity's
    /// rendered name shows which one it is.
    /// </summary>
    private static GitRepositoryEntity Entity(string name) => new() { Id = new GitRepositoryId(name), Name = name };

    [Fact]
    public void Observable_renders_again_on_changes_of_its_current_source_only()
    {
        var (first, second) = (Entity("first"), Entity("second"));
        var view = Render<Observable<GitRepositoryEntity>>(p => p
            .Add(o => o.Source, first)
            .Add(o => o.ChildContent, (RenderFragment<GitRepositoryEntity>)(e => b => b.AddContent(0, e.Name))));

        // Model changes are made through InvokeAsync so that the change notification and the
        // re-render it triggers run on the renderer's dispatcher.
        view.InvokeAsync(() => first.Name = "renamed");
        view.WaitForAssertion(() => Assert.Equal("renamed", view.Markup));
        view.Render(p => p.Add(o => o.Source, second));
        // After the Source swap, the old entity must be unsubscribed, so changing it must leave
        // the render count where it is.
        var renders = view.RenderCount;
        view.InvokeAsync(() => first.Name = "ignored");
        Assert.Equal(renders, view.RenderCount);
        view.InvokeAsync(() => second.Name = "followed");
        view.WaitForAssertion(() => Assert.Equal("followed", view.Markup));
    }

    [Fact]
    public void ObservableForEach_follows_the_collection_and_its_items_through_filter_and_order()
    {
        var items = new ObservableCollection<GitRepositoryEntity> { Entity("a"), Entity("b") };
        // Item "a" starts deleted, so the filter hides it and, with Reversed set, only "b"
        // renders.
        items[0].IsDeleted = true;
        var list = Render<ObservableForEach<GitRepositoryEntity>>(p => p
            .Add(l => l.ItemSource, items)
            .Add(l => l.Filter, e => !e.IsDeleted)
            .Add(l => l.Reversed, true)
            .Add(l => l.AutoRefresh, true)
            .Add(l => l.ChildContent, (RenderFragment<GitRepositoryEntity>)(e => b => b.AddContent(0, e.Name + ";"))));
        Assert.Equal("b;", list.Markup);

        // A new item goes to the end of the collection, and reversal places it first: "c;b;".
        list.InvokeAsync(() => items.Add(Entity("c")));
        list.WaitForAssertion(() => Assert.Equal("c;b;", list.Markup));
        // Un-deleting "a" changes only an item property. AutoRefresh makes the filter run again,
        // so "a" appears, last because of the reversal.
        list.InvokeAsync(() => items[0].IsDeleted = false);
        list.WaitForAssertion(() => Assert.Equal("c;b;a;", list.Markup));
    }

    [Fact]
    public void Splitter_resizes_its_first_panel_within_its_bounds()
    {
        var splitter = Render<Splitter>(p => p.Add(s => s.Size, "280px").Add(s => s.Min1, "200px").Add(s => s.Max1, "500px"));
        Assert.Contains("width: 280px", splitter.Find(".splitter-first").GetAttribute("style"));

        // Pressing at x=280 and moving to x=330 adds the 50 pixel difference to the starting
        // 280px, giving 330px.
        splitter.Find(".splitter-bar").MouseDown(new MouseEventArgs { ClientX = 280 });
        splitter.Find(".splitter-drag-overlay").MouseMove(new MouseEventArgs { ClientX = 330 });
        Assert.Contains("width: 330px", splitter.Find(".splitter-first").GetAttribute("style"));
        // Releasing at x=900 would give 280+620=900px, which is clamped to Max1, so the panel ends
        // at 500px and the drag overlay is removed.
        splitter.Find(".splitter-drag-overlay").MouseUp(new MouseEventArgs { ClientX = 900 });

        Assert.Contains("width: 500px", splitter.Find(".splitter-first").GetAttribute("style"));
        Assert.Empty(splitter.FindAll(".splitter-drag-overlay"));
    }

    [Fact]
    public void Registered_shortcuts_reach_the_browser_and_ctrl_f_toggles_the_search_overlay()
    {
        var module = JSInterop.SetupModule("./_content/EvraNix.Ide.Blazor/js/shortcut-manager.js");
        // In Loose mode, module calls that were not set up return default values instead of
        // failing the render.
        module.Mode = JSRuntimeMode.Loose;
        var host = Render<ShortcutHost>();
        var overlay = Render<SearchOverlay>();

        var register = module.VerifyInvoke("register");
        // The second argument of the register call holds the shortcut definitions. Its JSON must
        // contain Ctrl+F with shift off.
        Assert.Contains("\"key\":\"f\",\"ctrl\":true,\"shift\":false", System.Text.Json.JsonSerializer.Serialize(register.Arguments[1]));
        host.Instance.OnShortcutFired("Ctrl+F");
        overlay.WaitForAssertion(() => Assert.NotNull(overlay.Find(".search-overlay-panel")));
        // A differently cased and spaced name still matches Ctrl+F and toggles the overlay closed,
        // so names are normalised before matching.
        host.Instance.OnShortcutFired("ctrl + f");
        overlay.WaitForAssertion(() => Assert.Empty(overlay.FindAll(".search-overlay-panel")));
    }

    [Fact]
    public void Shortcut_manager_script_matches_keys_exactly_and_stops_listening_on_dispose()
    {
        // The fake document keeps only the latest keydown listener. press reports whether
        // preventDefault was called.
        var test = Temp.Write("test.mjs", $$"""
            let listener = null;
            globalThis.document = {
                addEventListener: (type, fn) => listener = fn,
                removeEventListener: (type, fn) => { if (listener === fn) listener = null; }
            };
            const { register, dispose } = await import({{NodeScript.Url("shortcut-manager.js")}});
            const fired = [];
            register({ invokeMethodAsync: (method, name) => fired.push(method + ':' + name) },
                [{ name: 'Ctrl+F', key: 'f', ctrl: true, shift: false, alt: false }]);
            const press = (key, ctrl, shift) => {
                let prevented = false;
                listener?.({ key, ctrlKey: ctrl, shiftKey: shift, altKey: false, preventDefault: () => prevented = true, stopPropagation() {} });
                return prevented;
            };
            const results = [press('F', true, false), press('f', true, true), press('f', false, false)];
            dispose();
            press('f', true, false);
            console.log(JSON.stringify({ fired, results }));
            """);

        // An upper-case F with Ctrl matches, but extra Shift or missing Ctrl does not. The press
        // after dispose reaches no listener, so only one call is recorded.
        Assert.Equal("{\"fired\":[\"OnShortcutFired:Ctrl+F\"],\"results\":[true,false,false]}", NodeScript.Run(test));
    }

    [Fact]
    public void Slot_index_finds_years_months_days_and_quarter_hours()
    {
        // The second timestamp at 01:00 with a +2 hour offset is 23:00 UTC on the day before, so
        // it lands in slot 92 next to the first one's slot 95. The third falls in the next year.
        var index = new SlotIndex([
            new DateTimeOffset(2025, 3, 4, 23, 59, 0, TimeSpan.Zero),
            new DateTimeOffset(2025, 3, 5, 1, 0, 0, TimeSpan.FromHours(2)),
            new DateTimeOffset(2026, 1, 1, 0, 14, 0, TimeSpan.Zero)]);

        // Slots count quarter hours from midnight: 23*4 + 59/15 (rounded down to 3) = 95.
        Assert.Equal(95, BitArray96.SlotFromTime(new DateTimeOffset(2025, 1, 1, 23, 59, 0, TimeSpan.Zero)));
        Assert.Equal([2025, 2026], index.GetYears());
        Assert.Equal([3], index.GetMonthsWithData(2025));
        Assert.Equal([4], index.GetDaysWithData(2025, 3));
        var slots = index.GetSlots(new DateOnly(2025, 3, 4));
        Assert.Equal([92, 95], Enumerable.Range(0, 96).Where(s => slots[s]));
        // A day with no data gives an all-false slot array rather than failing.
        Assert.False(index.GetSlots(new DateOnly(2024, 1, 1))[0]);
    }

    [Fact]
    public void Time_navigator_shows_the_times_that_hold_data_and_jumps_to_a_slot()
    {
        var index = new SlotIndex([new DateTimeOffset(2025, 3, 4, 10, 20, 0, TimeSpan.Zero)]);
        DateTimeOffset? jumped = null;
        var navigator = Render<TimeNavigator>(p => p
            .Add(t => t.Index, index)
            .Add(t => t.CurrentTime, new DateTimeOffset(2025, 3, 4, 10, 20, 0, TimeSpan.Zero))
            .Add(t => t.OnJumpToTime, time => jumped = time));

        // Hovering the trigger opens the layers. The only year that has data is listed as such.
        navigator.Find(".time-nav-trigger").MouseEnter();
        Assert.Equal("2025", navigator.Find(".time-nav-item.has-data").TextContent.Trim());
        // Layer index 3 is the quarter-hour layer. Its one marked slot holds the 10:20 record.
        navigator.FindAll(".time-nav-layer")[3].QuerySelectorAll(".time-nav-item.has-data").Single().Click();

        // The jump goes to the start of the slot, so 10:20 becomes 10:15.
        Assert.Equal(new DateTimeOffset(2025, 3, 4, 10, 15, 0, TimeSpan.Zero), jumped);
    }
}
