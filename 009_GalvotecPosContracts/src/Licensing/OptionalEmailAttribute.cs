/*
 * Validation attribute that passes null and blank or whitespace-only strings, fails non-string
 * values, and otherwise trims the text and checks it with one shared EmailAddressAttribute
 * instance.
 */
using System.ComponentModel.DataAnnotations;

namespace Galvotec.Pos.Contracts.Licensing;

/// <summary>
/// <see cref="EmailAddressAttribute" />; boş / null / boşluk geçer.
/// </summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter)]
public sealed class OptionalEmailAttribute : ValidationAttribute
{
    private static readonly EmailAddressAttribute Inner = new();

    public OptionalEmailAttribute()
        : base("Geçerli bir e-posta adresi yazın ya da boş bırakın.")
    {
    }

    public override bool IsValid(object? value)
    {
        if (value is null)
        {
            return true;
        }

        // Any non-string value, such as a number, fails instead of passing.
        if (value is not string s)
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(s))
        {
            return true;
        }

        return Inner.IsValid(s.Trim());
    }
}
