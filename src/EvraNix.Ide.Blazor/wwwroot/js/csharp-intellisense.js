// Monaco providers for C# that ask the MonacoEditor component ([JSInvokable] methods) for
// completions, hover and signature help, and markers for its diagnostics.
const editorById = id => monaco.editor.getEditors().find(e => {
    const node = e.getContainerDomNode();
    return node.id === id || node.closest('[id="' + id + '"]') !== null;
});

export function registerCSharpProviders(dotNetRef) {
    const providers = [
        monaco.languages.registerCompletionItemProvider('csharp', {
            triggerCharacters: ['.'],
            async provideCompletionItems(model, position) {
                const word = model.getWordUntilPosition(position);
                const range = new monaco.Range(position.lineNumber, word.startColumn, position.lineNumber, word.endColumn);
                const items = await dotNetRef.invokeMethodAsync('GetCompletions', model.getValue(), model.getOffsetAt(position));
                return {
                    suggestions: items.map(i => ({
                        label: i.label,
                        kind: monaco.languages.CompletionItemKind[i.kind] ?? monaco.languages.CompletionItemKind.Text,
                        insertText: i.insertText,
                        sortText: i.sortText,
                        filterText: i.filterText,
                        range
                    }))
                };
            },
            async resolveCompletionItem(item) {
                const resolved = await dotNetRef.invokeMethodAsync('ResolveCompletion', typeof item.label === 'string' ? item.label : item.label.label);
                if (resolved) item.detail = resolved.detail;
                return item;
            }
        }),
        monaco.languages.registerHoverProvider('csharp', {
            async provideHover(model, position) {
                const hover = await dotNetRef.invokeMethodAsync('GetHover', model.getValue(), model.getOffsetAt(position));
                return hover ? { contents: [{ value: hover.markdown }] } : null;
            }
        }),
        monaco.languages.registerSignatureHelpProvider('csharp', {
            signatureHelpTriggerCharacters: ['(', ','],
            async provideSignatureHelp(model, position) {
                const help = await dotNetRef.invokeMethodAsync('GetSignatureHelp', model.getValue(), model.getOffsetAt(position));
                if (!help) return null;
                return {
                    value: {
                        signatures: help.signatures.map(s => ({
                            label: s.label,
                            documentation: s.documentation ?? undefined,
                            parameters: s.parameters.map(p => ({ label: p }))
                        })),
                        activeSignature: help.activeSignature,
                        activeParameter: help.activeParameter
                    },
                    dispose() { }
                };
            }
        })
    ];
    return { dispose: () => providers.forEach(p => p.dispose()) };
}

export function enableSuggestDetails(editorId) {
    editorById(editorId)?.updateOptions({ suggest: { showInlineDetails: true, showIcons: true } });
}

export function setDiagnostics(editorId, diagnostics) {
    const editor = editorById(editorId);
    if (!editor || !editor.getModel()) return;
    monaco.editor.setModelMarkers(editor.getModel(), 'csharp', diagnostics.map(d => ({
        message: d.message,
        code: d.code,
        severity: d.severity === 'error' ? monaco.MarkerSeverity.Error : monaco.MarkerSeverity.Warning,
        startLineNumber: d.startLine,
        startColumn: d.startColumn,
        endLineNumber: d.endLine,
        endColumn: d.endColumn
    })));
}

export function disposeProviders(providers) {
    providers?.dispose();
}
