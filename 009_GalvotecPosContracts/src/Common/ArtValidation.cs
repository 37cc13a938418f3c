/*
 * Three reusable data-annotation checks: a Guid that is not empty, a PIN of 4 to 8 digits, and a
 * limit on collection size. The Guid and size checks accept null, so a separate required check is
 * needed where a value must be present.
 */
using System.ComponentModel.DataAnnotations;

namespace Galvotec.Pos.Contracts.Common;

/// <summary>Boş GUID'i reddeder — "Id = Guid.Empty" gibi bir hata production'da sessizce geçmesin.</summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter)]
public sealed class NotEmptyGuidAttribute : ValidationAttribute
{
    public NotEmptyGuidAttribute() : base("{0} boş olamaz.") { }
    /// <summary>
    /// A value that is not a Guid also fails, because only a Guid other than Guid.Empty passes.
    /// </summary>
    public override bool IsValid(object? value) => value is null || value is Guid g && g != Guid.Empty;
}

/// <summary>Kasiyer PIN deseni — 4-8 rakam. UI ve servis aynı kuralı kullanır.</summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter)]
public sealed class PinAttribute : RegularExpressionAttribute
{
    public PinAttribute() : base(@"^[0-9]{4,8}$")
    {
        ErrorMessage = "PIN 4 ile 8 haneli rakamlardan oluşmalıdır.";
    }
}

/// <summary>Koleksiyon boyut sınırı — sipariş/ÖKC satır sayısı için.</summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter)]
public sealed class CountRangeAttribute : ValidationAttribute
{
    public CountRangeAttribute(int minimum, int maximum) : base("{0} en az {1}, en fazla {2} öğe içermelidir.")
    {
        Min = minimum;
        Max = maximum;
    }
    public int Min { get; }
    public int Max { get; }
    /// <summary>
    /// Values that do not implement ICollection fail; both bounds are inclusive, so with 1 and 10 a
    /// count of 10 passes.
    /// </summary>
    public override bool IsValid(object? value) =>
        value is null || value is System.Collections.ICollection c && c.Count >= Min && c.Count <= Max;
    /// <summary>
    /// Supplies Min and Max for the {1} and {2} placeholders in the message.
    /// </summary>
    public override string FormatErrorMessage(string name) => string.Format(ErrorMessageString, name, Min, Max);
}
