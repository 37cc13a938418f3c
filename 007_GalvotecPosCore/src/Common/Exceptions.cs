/*
 * Defines the business-rule exceptions that carry a resource key as their code, and the base
 * entity class. DomainException looks up a message template through DomainMessages in the current
 * UI culture and fills in its arguments with the Turkish culture. If no resource is found, the key
 * itself becomes the message. NotFoundException and PermissionDeniedException fix the code and
 * pass one display argument. Entity gives each instance a Guid and provides trimming and
 * length-checking helpers that throw DomainException when a rule fails.
 */
using Galvotec.Pos.Core.Security;

namespace Galvotec.Pos.Core.Common;

/// <summary>
/// Kullanıcıya gösterilebilir iş kuralı hatası. <see cref="Code"/> hem i18n anahtarıdır hem de hata kodudur.
/// </summary>
public class DomainException : Exception
{
    /// <summary>
    /// The message is resolved here, so whichever UI culture is current at throw time decides its
    /// language; the args are kept unchanged for later diagnosis.
    /// </summary>
    public DomainException(string code, params object[] args)
        : base(DomainMessages.Format(code, args))
    {
        Code = code;
        Args = args;
    }

    /// <summary>
    /// Skips the resource lookup entirely and is reachable only through WithMessage.
    /// </summary>
    private DomainException(string code, string message, object[] args) : base(message)
    {
        Code = code;
        Args = args;
    }

    /// <summary>
    /// Mesajı kaynaklardan çözmek yerine verilen metni kullanır; <see cref="Code"/> yine de
    /// tanı için kalır.
    /// </summary>
    public static DomainException WithMessage(string code, string message, params object[] args)
        => new(code, message, args);

    public string Code { get; }
    public IReadOnlyList<object> Args { get; }
}

/// <summary>Aranan kayıt bulunamadığında atılır.</summary>
public sealed class NotFoundException : DomainException
{
    /// <summary>
    /// Only the entity name is a format argument, so the id is not in the message text and is
    /// available only through EntityId.
    /// </summary>
    public NotFoundException(string entityName, object id) : base("not_found", entityName)
    {
        EntityName = entityName;
        EntityId = id;
    }

    public string EntityName { get; }
    public object EntityId { get; }
}

/// <summary>Yetki yoksa atılır (<c>permission_denied</c>).</summary>
public sealed class PermissionDeniedException : DomainException
{
    /// <summary>
    /// The permission's display name becomes the single argument of the permission_denied template.
    /// </summary>
    public PermissionDeniedException(Permission permission)
        : base("permission_denied", PermissionNames.DisplayName(permission))
    {
        Permission = permission;
    }

    public Permission Permission { get; }
}

/// <summary>Dil kaynaklarından çözülen hata mesajları.</summary>
public static class DomainMessages
{
    private static readonly System.Resources.ResourceManager Resources =
        new("Galvotec.Pos.Core.Resources.Strings", typeof(DomainMessages).Assembly);

    private static readonly System.Globalization.CultureInfo Turkish =
        System.Globalization.CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// When the key has no resource, the key is returned, so an unknown code such as "xyz" yields
    /// the message "xyz".
    /// </summary>
    public static string Get(string key) =>
        Resources.GetString(key, System.Globalization.CultureInfo.CurrentUICulture) ?? key;

    public static string Format(string code, params object[] args)
    {
        var template = Get(code);
        // Null or empty args skip string.Format, so any braces in the template stay literal;
        // otherwise numbers and dates are formatted with tr-TR separators whatever the UI culture.
        return args is { Length: > 0 } ? string.Format(Turkish, template, args) : template;
    }
}

/// <summary>Ortak taban: Guid kimlik ve metin doğrulama yardımcıları.</summary>
public abstract class Entity
{
    /// <summary>
    /// The initializer runs before any subclass constructor body, so a subclass that assigns Id
    /// replaces this generated value.
    /// </summary>
    public Guid Id { get; protected set; } = Ids.New();

    /// <summary>
    /// Checks the length after trimming: "  abc  " with maxLength 3 passes and returns "abc". Null
    /// or whitespace throws with the caller's code, and an over-long value throws text_too_long
    /// with the limit.
    /// </summary>
    protected static string RequireText(string? value, string code, int maxLength = 200)
    {
        var trimmed = value?.Trim();
        if (string.IsNullOrEmpty(trimmed)) throw new DomainException(code);
        if (trimmed.Length > maxLength) throw new DomainException("text_too_long", maxLength);
        return trimmed;
    }

    /// <summary>
    /// Blank input becomes null rather than an empty string; only non-blank text is length-checked.
    /// </summary>
    protected static string? OptionalText(string? value, int maxLength = 500)
    {
        var trimmed = value?.Trim();
        if (string.IsNullOrEmpty(trimmed)) return null;
        if (trimmed.Length > maxLength) throw new DomainException("text_too_long", maxLength);
        return trimmed;
    }
}
