/*
 * Three service statuses, serialized to JSON as member names; None is 0, so an unset value reads
 * as None.
 */
using System.Text.Json.Serialization;
namespace Galvotec.Pos.Licensing;

[JsonConverter(typeof(JsonStringEnumConverter<EDocumentServiceStatus>))]
public enum EDocumentServiceStatus
{
    None = 0, Active = 1, Suspended = 2
}
