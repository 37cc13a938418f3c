using System;
using System.Globalization;
using System.Windows.Data;
using Galvotec.Pos.Contracts.Auth;
using Galvotec.Pos.Desktop.Domain;

namespace Galvotec.Pos.Desktop.Converters;

/// <summary>
/// Picker satiri icin <c>LoginUserDto</c> uzerinden metin uretir. Role=False
/// insan-kullanici satiri icin gorunen adi, Role=True pozisyon satiri icin
/// rol basligini dondurur.
/// </summary>
public sealed class LoginUserTextConverter : IValueConverter
{
    /// <summary>
    /// True picks the role caption, false the display name; both are built from the same name and
    /// role name.
    /// </summary>
    public bool Role { get; set; }

    public object? Convert(object? value, Type targetType, object? parameter,
        CultureInfo culture)
    {
        // Anything other than a LoginUserDto, including null, shows no text.
        if (value is not LoginUserDto u) return null;
        return Role
            ? LoginNames.RoleCaption(u.Name, u.RoleName)
            : LoginNames.DisplayName(u.Name, u.RoleName);
    }

    public object ConvertBack(object? value, Type targetType, object? parameter,
        CultureInfo culture) => Binding.DoNothing;
}
