using System.Linq.Expressions;
using Galvotec.Pos.Data.Security;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace Galvotec.Pos.Data.Configurations;

internal static class Encrypted
{
    public const string EncryptedAnnotation = "Galvotec:Encrypted";

    /// <summary>
    /// One shared converter for every encrypted property: values are encrypted on write and
    /// decrypted on read.
    /// </summary>
    private static readonly ValueConverter<string, string> Converter = new(
        v => FieldEncryption.Encrypt(v),
        v => FieldEncryption.Decrypt(v));

    /// <summary>
    /// Özelliği sütunda şifreli saklanacak şekilde işaretler: şifreleme dönüştürücüsünü bağlar,
    /// şifreli metnin en büyük uzunluğunu <c>maxStoredLength</c> olarak ayarlar ve
    /// <see cref="EncryptedAnnotation"/> notunu ekler.
    /// </summary>
    public static PropertyBuilder<T> IsEncrypted<T>(this PropertyBuilder<T> builder, int maxStoredLength)
    {
        // Lengths passed here must allow for the encrypted text being longer than the plain value.
        builder.HasConversion(Converter!);
        builder.HasMaxLength(maxStoredLength);
        // Annotation marking the property as encrypted in the EF model, so code can find encrypted
        // columns by reading the model.
        builder.HasAnnotation(EncryptedAnnotation, true);
        return builder;
    }
}
