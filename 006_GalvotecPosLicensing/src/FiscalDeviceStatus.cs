/*
 * Four fiscal-device outcomes, serialized to JSON as member names and numbered from 1.
 */
using System.Text.Json.Serialization;
namespace Galvotec.Pos.Licensing;

[JsonConverter(typeof(JsonStringEnumConverter<FiscalDeviceStatus>))]
public enum FiscalDeviceStatus
{
    Matched = 1,
    NoSubscription = 2,
    Expired = 3,
    NoSerial = 4
}
