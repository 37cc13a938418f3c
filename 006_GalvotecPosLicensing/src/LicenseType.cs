/*
 * Subscription or Perpetual license type, serialized by name and numbered from 1.
 */
using System.Text.Json.Serialization;
namespace Galvotec.Pos.Licensing;

[JsonConverter(typeof(JsonStringEnumConverter<LicenseType>))]
public enum LicenseType
{
    Subscription = 1,
    Perpetual = 2
}
