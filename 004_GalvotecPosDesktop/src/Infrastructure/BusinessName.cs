using System;

namespace Galvotec.Pos.Desktop.Infrastructure;

/// <summary>
/// The business's display name shown by the UI; raises <see cref="ValueChanged"/> when it changes.
/// </summary>
public static class BusinessName
{
    public static string? Value { get; private set; }

    public static event EventHandler? ValueChanged;

    public static void Set(string? value)
    {
        // Blank or whitespace input becomes null, and trimmed names compare equal, so "Cafe "
        // after "Cafe" raises nothing.
        value = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        if (value == Value)
        {
            return;
        }

        Value = value;
        // Raised with a null sender because the class is static.
        ValueChanged?.Invoke(null, EventArgs.Empty);
    }
}
