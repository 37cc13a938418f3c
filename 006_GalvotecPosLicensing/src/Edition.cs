/*
 * Edition tiers, serialized by name. No member is 0, so an unset value matches no named edition.
 */
using System.Text.Json.Serialization;
namespace Galvotec.Pos.Licensing;

[JsonConverter(typeof(JsonStringEnumConverter<Edition>))]
public enum Edition { Starter = 1, Professional = 2, Enterprise = 3 }
