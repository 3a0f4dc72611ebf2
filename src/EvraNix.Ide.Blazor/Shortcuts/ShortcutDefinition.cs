/*
 * Holds a keyboard shortcut parsed from text such as "Ctrl+Shift+K" and exposes it through
 * IParsable, an implicit string conversion and a JSON converter. Parsing splits on '+', sets the
 * ctrl, shift and alt flags in any case and order, and keeps the last other token, lowercased, as
 * Key. The original text is kept as Name. Equality and hashing ignore Name, so "ctrl+k" equals
 * "K+Ctrl".
 */
using System.Text.Json.Serialization;
using EvraNix.JsonParsableConverter;
using Microsoft.AspNetCore.Components;

namespace EvraNix.Ide.Blazor.Shortcuts;

/// <summary>
/// Represents a single keyboard shortcut. Inline format: "Ctrl+Shift+K" or just "F5".
/// </summary>
[JsonConverter(typeof(JsonParsableConverter<ShortcutDefinition>))]
public readonly record struct ShortcutDefinition(
    string Name,
    string Key,
    bool Ctrl,
    bool Shift,
    bool Alt) : IParsable<ShortcutDefinition>
{
    /// <summary>
    /// Invalid text throws FormatException at run time, even for string literals.
    /// </summary>
    public static implicit operator ShortcutDefinition(string shortcut) => Parse(shortcut, null);

    public static ShortcutDefinition Parse(string s, IFormatProvider? provider = null)
    {
        if (!TryParse(s, provider, out var result))
            throw new FormatException($"Invalid ShortcutDefinition: {s}");
        return result;
    }

    public static bool TryParse(string? s, IFormatProvider? provider, out ShortcutDefinition result)
    {
        if (string.IsNullOrWhiteSpace(s))
        {
            result = default;
            return false;
        }

        var parts = s.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // For example, "+ +" leaves no parts once empty and trimmed entries are removed.
        if (parts.Length == 0)
        {
            result = default;
            return false;
        }

        var ctrl = false;
        var shift = false;
        var alt = false;
        var key = "";

        foreach (var part in parts)
        {
            switch (part.ToLowerInvariant())
            {
                case "ctrl": ctrl = true; break;
                case "shift": shift = true; break;
                case "alt": alt = true; break;
                // The last non-modifier token wins, so "A+B" gives key "b".
                default: key = part.ToLowerInvariant(); break;
            }
        }

        // Rejects text with only modifiers, such as "Ctrl+Shift".
        if (string.IsNullOrEmpty(key))
        {
            result = default;
            return false;
        }

        result = new ShortcutDefinition(s, key, ctrl, shift, alt);
        return true;
    }

    public bool Equals(ShortcutDefinition other) => (Key, Ctrl, Shift, Alt) == (other.Key, other.Ctrl, other.Shift, other.Alt);

    public override int GetHashCode() => HashCode.Combine(Key, Ctrl, Shift, Alt);

    public override string ToString() => Name;
}
