/*
 * On first render this Blazor component registers each injected ShortcutRegistration with the
 * shortcut manager, imports a JavaScript module and passes it the full shortcut list plus a .NET
 * reference for callbacks. When the script calls back with a shortcut name, the name is parsed
 * back into a ShortcutDefinition and published as a ShortcutFired event.
 */
using System.Text.Json;
using EvraNix.EventAggregator;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace EvraNix.Ide.Blazor.Shortcuts;

public class ShortcutHost : ComponentBase, IAsyncDisposable
{
    [Inject] private IEnumerable<ShortcutRegistration> Registrations { get; set; } = null!;
    [Inject] private IEventAggregator EventAggregator { get; set; } = null!;
    [Inject] private IShortcutManager ShortcutManager { get; set; } = null!;
    [Inject] private IJSRuntime JSRuntime { get; set; } = null!;

    private IJSObjectReference? _jsModule;
    private DotNetObjectReference<ShortcutHost>? _dotNetRef;

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // JS interop can only run after the first render, and this guard also keeps registration
        // to a single pass.
        if (firstRender)
        {
            foreach (var reg in Registrations)
                ShortcutManager.Register(reg.Shortcut);

            _dotNetRef = DotNetObjectReference.Create(this);
            _jsModule = await JSRuntime.InvokeAsync<IJSObjectReference>(
                "import", "./_content/EvraNix.Ide.Blazor/js/shortcut-manager.js");

            var defs = ShortcutManager.Shortcuts
                .Select(s => new { name = s.Name, key = s.Key, ctrl = s.Ctrl, shift = s.Shift, alt = s.Alt })
                .ToArray();

            await _jsModule.InvokeVoidAsync("register", _dotNetRef, defs);
        }
    }

    [JSInvokable]
    public void OnShortcutFired(string shortcutName)
    {
        InvokeAsync(() =>
        {
            // The implicit conversion parses the name; Name is the original text, so the result
            // equals the registered definition.
            EventAggregator.GetEvent<ShortcutFired>().Publish(new ShortcutFired { Shortcut = shortcutName });
        });
    }

    public async ValueTask DisposeAsync()
    {
        if (_jsModule is not null)
        {
            try
            {
                await _jsModule.InvokeVoidAsync("dispose");
                await _jsModule.DisposeAsync();
            }
            catch (JSDisconnectedException) { }
        }
        // Released even when the module was never loaded or the circuit has already disconnected.
        _dotNetRef?.Dispose();
    }
}
