/*
 * Full or Free plan, serialized by name. Full is 0, so an unset value reads as Full.
 */
using System.Text.Json.Serialization;
namespace Galvotec.Pos.Licensing;

[JsonConverter(typeof(JsonStringEnumConverter<LicensePlan>))]
public enum LicensePlan
{
    Full = 0,
    Free = 1
}
