/*
 * Release channel Stable, Beta or Preview, serialized by name and numbered from 1.
 */
using System.Text.Json.Serialization;
namespace Galvotec.Pos.Licensing;

[JsonConverter(typeof(JsonStringEnumConverter<ReleaseChannel>))]
public enum ReleaseChannel
{
    Stable = 1,
    Beta = 2,
    Preview = 3
}
