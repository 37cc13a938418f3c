/*
 * Record status Active, Suspended or Revoked, serialized by name and numbered from 1.
 */
using System.Text.Json.Serialization;
namespace Galvotec.Pos.Licensing;

[JsonConverter(typeof(JsonStringEnumConverter<LicenseRecordStatus>))]
public enum LicenseRecordStatus
{
    Active = 1,
    Suspended = 2,
    Revoked = 3
}
