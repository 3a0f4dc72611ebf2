// Global keyboard shortcuts for ShortcutHost: calls OnShortcutFired(name) for a keydown that matches
// a definition's key (case-insensitive) and exactly its ctrl/shift/alt.
let listener = null;

export function register(dotNetRef, defs) {
    dispose();
    listener = e => {
        const key = (e.key || '').toLowerCase();
        const def = defs.find(d => d.key === key && d.ctrl === e.ctrlKey && d.shift === e.shiftKey && d.alt === e.altKey);
        if (!def) return;
        e.preventDefault();
        e.stopPropagation();
        dotNetRef.invokeMethodAsync('OnShortcutFired', def.name);
    };
    document.addEventListener('keydown', listener, true);
}

export function dispose() {
    if (listener) document.removeEventListener('keydown', listener, true);
    listener = null;
}
