/*
 * Works out the name and role caption shown at login, removing a trailing role from the login name
 * when a role is given.
 */
using System;
using System.Globalization;
namespace Galvotec.Pos.Desktop.Domain;
using baa;

/// <summary>
/// Visningsnamn för inloggning: tar bort en roll som står sist i loginnamnet, och ger rollen
/// som bildtext endast när den inte redan är hela visningsnamnet.
/// </summary>
public static class LoginNames
{
    private static readonly CultureInfo Culture = CultureInfo.GetCultureInfo(gaz.SN());
    public static string DisplayName(string? name, string? role)
    {
        string text = (name ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(role))
        {
            return text;
        }

        string trimmedRole = role!.Trim();
        // Four suffixes are tried in order, each a gaz text joined with the trimmed role. The
        // first one that matches and still leaves non-empty text decides the result; otherwise the
        // trimmed name is returned unchanged.
        foreach (string suffix in new[] { gaz.aCc() + trimmedRole + gaz.RP(), gaz.aCD() + trimmedRole, gaz.aCd() + trimmedRole, gaz.aCE() + trimmedRole })
        {
            // The strict length check keeps a name that is nothing but the suffix intact. Matching
            // ignores case using the fixed Culture, not the current one.
            if (text.Length > suffix.Length && text.EndsWith(suffix, ignoreCase: true, Culture))
            {
                string shortened = text[..^suffix.Length].TrimEnd(' ', '-', '–', '·');
                if (shortened.Length > 0)
                {
                    return shortened;
                }
            }
        }

        return text;
    }

    public static string? RoleCaption(string? name, string? role)
    {
        if (string.IsNullOrWhiteSpace(role))
        {
            return null;
        }

        // Hides the caption when the shortened name already equals the role, ignoring case.
        if (string.Equals(DisplayName(name, role), role!.Trim(), StringComparison.CurrentCultureIgnoreCase))
        {
            return null;
        }

        return role!.Trim();
    }
}
