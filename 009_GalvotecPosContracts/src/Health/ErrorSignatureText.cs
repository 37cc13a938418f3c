using System.Diagnostics;
using System.Reflection;

namespace Galvotec.Pos.Contracts.Health;

/// <summary>
/// Hata parmak izinin alanları için ORTAK, deterministik biçimlendirici.
/// Ham ileti taşınmaz: yalnız tür adları, çerçeve adı ve kısa kaynak adı.
/// </summary>
public static class ErrorSignatureText
{
    /// <summary>Bizim çerçevelerimizin ad alanı öneki.</summary>
    private const string OurNamespace = "Galvotec.";
    /// <summary>Bir alanda izin verilen en çok rakam sayısı.</summary>
    public const int MaxDigits = 6;

    /// <summary>Bir bağlamın KISA adı.</summary>
    /// <remarks>
    /// Ham bağlam jenerik ya da derleyici üretimi bir ad olabiliyor; `&lt;`, `` ` `` veya `[`
    /// işaretinden sonrası ve son noktaya kadar olan kısım atılır, yalnızca ad gider.
    /// </remarks>
    public static string? ShortSource(string? sourceContext)
    {
        // Null, empty or whitespace input yields an empty string rather than null, so callers can
        // store it in non-null fields such as Source.
        if (string.IsNullOrWhiteSpace(sourceContext)) return "";
        var value = sourceContext.Trim();
        // A cut at index 0 is ignored, so a fully generated name like "<Main>$" keeps its leading
        // '<' and is then rejected by Identifier, giving "".
        var cut = value.IndexOfAny(['<', '`', '[']);
        if (cut > 0) value = value[..cut];
        var dot = value.LastIndexOf('.');
        // A trailing dot leaves the value unchanged; for "Galvotec.Pos.Sales.OrderService" only
        // "OrderService" remains.
        if (dot >= 0 && dot < value.Length - 1) value = value[(dot + 1)..];
        return Identifier(value, 80) ?? "";
    }

    /// <summary>
    /// Tek içerikli <see cref="AggregateException"/> ve <see cref="TargetInvocationException"/>
    /// sarımlarını en çok 8 kat açar.
    /// </summary>
    public static Exception Unwrap(Exception ex)
    {
        // The depth limit of 8 bounds the unwrapping; an aggregate with zero or several inner
        // errors stops here because no single cause can be picked.
        for (var i = 0; i < 8 && ex is not null; i++)
        {
            if (ex is AggregateException { InnerExceptions.Count: 1 } aggregate)
                ex = aggregate.InnerExceptions[0];
            else if (ex is TargetInvocationException { InnerException: { } inner })
                ex = inner;
            else break;
        }
        // Null can come back only when null was passed in, despite the non-nullable signature.
        return ex;
    }

    /// <summary>
    /// Açılmış hatanın tür adı ve varsa içteki hatanın tür adı.
    /// </summary>
    public static (string? ExceptionType, string? InnerExceptionType) TypeNames(Exception ex)
    {
        var cause = Unwrap(ex);
        if (cause is null)
            return (null, null);
        // For an aggregate that survived unwrapping (several inner errors), the first inner error
        // stands for all of them.
        var inner = cause is AggregateException aggregate && aggregate.InnerExceptions.Count > 0
            ? aggregate.InnerExceptions[0]
            : cause.InnerException;
        // Names that fail Identifier, such as generic "List`1", become null instead of being
        // stored partly.
        return (Identifier(cause.GetType().Name, HealthErrorSignatureDto.MaxType),
            inner is null ? null : Identifier(inner.GetType().Name, HealthErrorSignatureDto.MaxType));
    }

    /// <summary>
    /// Hatanın yığınındaki ilk bizim çerçeve (`Declaring.Metod`).
    /// </summary>
    public static string? TopFrame(Exception ex)
        => TopFrameParts(ex) is { } frame && frame.Declaring is not null && frame.Method is not null
            ? Identifier($"{frame.Declaring}.{frame.Method}", HealthErrorSignatureDto.MaxFrame)
            : null;

    /// <summary>
    /// Hatanın yığınındaki ilk bizim çerçeve. Bulunamazsa içteki hatalara
    /// (<see cref="AggregateException"/> için ilk içerik) en çok 6 kat inilir.
    /// </summary>
    public static (string? Declaring, string? Method) TopFrameParts(Exception ex)
    {
        var current = Unwrap(ex);
        // Each pass tries one error of the inner chain; after 6 levels the search gives up and
        // returns (null, null).
        for (var depth = 0; depth < 6 && current is not null; depth++)
        {
            StackFrame[] frames;
            // Building or reading a stack trace is wrapped so that a failure here never throws out
            // of an error handler.
            try { frames = new StackTrace(current, fNeedFileInfo: false).GetFrames(); }
            catch (Exception) { frames = []; }
            foreach (var frame in frames)
            {
                MethodBase? method;
                // A frame whose method cannot be resolved is skipped, not treated as the end of
                // the stack.
                try { method = frame.GetMethod(); }
                catch (Exception) { continue; }
                var declaring = method?.DeclaringType;
                if (method is null || declaring is null) continue;
                // Only types under "Galvotec." count; a null FullName (generic parameters and
                // similar) never matches, so framework frames are passed over.
                if (declaring.FullName?.StartsWith(OurNamespace, StringComparison.Ordinal) != true)
                    continue;
                return Describe(method, declaring);
            }
            // When no frame of ours is found, the search descends into the first inner error of an
            // aggregate, otherwise into InnerException.
            current = current is AggregateException { InnerExceptions.Count: > 0 } aggregate
                ? aggregate.InnerExceptions[0]
                : current.InnerException;
        }
        return (null, null);
    }

    /// <summary>
    /// Üye ADI için dar yardımcı: `Class.Method`.
    /// </summary>
    private static (string? Declaring, string? Method) Describe(MethodBase method, Type declaring)
    {
        string? name = null;
        Type? current = declaring;
        // This walks outward through compiler-generated nested types (names starting with '<')
        // until it reaches the real user type or runs out.
        for (;
             current is not null && current.Name.StartsWith('<');
             current = current.DeclaringType)
        {
            var candidate = Unmangle(current.Name);
            // The innermost generated type with a readable name wins, for example "OnLoad" from
            // "<OnLoad>d__5".
            if (name is null && candidate.Length > 0)
                name = candidate;
        }
        // `<OnLoad>b__21_0` da üretilen ad; yazı altındaki üyeyi vermiyor,
        // bu yüzden sınıfın DIŞINDAKI üyenin kendisi alınıyor.
        if (method.Name.StartsWith('<') && Unmangle(method.Name) is { Length: > 0 } generated)
            name = generated;
        else
            name ??= method.Name;
        // If every enclosing type was generated, the declaring type itself is used and is then
        // likely rejected by Identifier.
        var typeName = (current ?? declaring).Name;
        var generic = typeName.IndexOf('`');
        // This drops the generic arity suffix: "Repository`1" becomes "Repository".
        if (generic > 0) typeName = typeName[..generic];
        return (Identifier(typeName, HealthErrorSignatureDto.MaxSource),
            Identifier(name, HealthErrorSignatureDto.MaxFrame));
    }

    /// <summary>
    /// This extracts the text between the leading '&lt;' and the first '&gt;';
    /// "&lt;OnLoad&gt;b__21_0" gives "OnLoad", and "&lt;&gt;c" gives "".
    /// </summary>
    private static string Unmangle(string name)
    {
        var inner = name.TrimStart('<');
        var close = inner.IndexOf('>');
        return close >= 0 ? inner[..close] : inner;
    }

    /// <summary>
    /// İMZA ALANI normalleştiricisi: yalnız harf, rakam, `_` ve `.` kabul edilir;
    /// en çok <see cref="MaxDigits"/> rakam. Bozuk biçim → null; uzun değer
    /// <paramref name="max"/> karaktere kırpılır.
    /// </summary>
    public static string? Identifier(string? value, int max)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var normalized = value.Trim();
        var digits = 0;
        foreach (var character in normalized)
        {
            if (character is >= '0' and <= '9')
            {
                // Digits are counted across the whole value, not consecutively; a seventh digit
                // anywhere rejects it, so ids, hashes and numbers embedded in names are kept out
                // of the signature.
                if (++digits > MaxDigits) return null;
                continue;
            }
            // Only ASCII letters pass, so a name with Turkish or other non-ASCII letters returns
            // null.
            var letter = character is >= 'a' and <= 'z' or >= 'A' and <= 'Z' or '_';
            if (!letter && character != '.') return null;
        }
        // Truncation happens after validation, so a cut value still holds only allowed characters.
        return normalized.Length <= max ? normalized : normalized[..max];
    }
}
