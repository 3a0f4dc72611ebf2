namespace EvraNix.Ide.Intellisense.Dto;

// Shapes handed to csharp-intellisense.js (serialized camelCase); lines and columns are 1-based as Monaco counts them.

/// <summary>A completion item; Kind names a monaco.languages.CompletionItemKind member.</summary>
public sealed record CompletionResultDto(string Label, string Kind, string InsertText, string SortText, string FilterText);

public sealed record CompletionResolveDto(string Detail);

public sealed record HoverResultDto(string Markdown);

public sealed record SignatureHelpDto(IReadOnlyList<SignatureDto> Signatures, int ActiveSignature, int ActiveParameter);

public sealed record SignatureDto(string Label, string? Documentation, IReadOnlyList<string> Parameters);

public sealed record DiagnosticDto(string Message, string Code, string Severity, int StartLine, int StartColumn, int EndLine, int EndColumn);
