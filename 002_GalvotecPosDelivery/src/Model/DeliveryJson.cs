using System.Text.Json;
using System.Text.Json.Serialization;

namespace Galvotec.Pos.Delivery.Model
{
    /// <summary>
    /// JSON seçenekleri. Enum'lar taşıma, log ve denetim izinde okunabilir kalsın diye
    /// sayı değil ad yazılır — aksi halde denetim kaydı enum sırası değiştiğinde anlamını yitirir.
    /// </summary>
    public static class DeliveryJson
    {
        private static JsonSerializerOptions Create()
        {
            var o = new JsonSerializerOptions(JsonSerializerDefaults.Web)
            {
                DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            };
            // Without this converter enums would be written as numbers; the converter also accepts
            // numbers on read.
            o.Converters.Add(new JsonStringEnumConverter());
            return o;
        }

        public static readonly JsonSerializerOptions Options = Create();

        /// <summary>Eski kayıtları okumak için sayıyı da kabul eder.</summary>
        public static readonly JsonSerializerOptions Lenient = new(JsonSerializerDefaults.Web)
        {
            NumberHandling = JsonNumberHandling.AllowReadingFromString,
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
            Converters = { new JsonStringEnumConverter() },
        };

        public static string Serialize<T>(T value) => JsonSerializer.Serialize(value, Options);
        /// <summary>
        /// Deserialize uses the strict Options, not Lenient.
        /// </summary>
        public static T? Deserialize<T>(string json) => JsonSerializer.Deserialize<T>(json, Options);
    }
}
