/*
 * USB key policy None, Warn or Restrict, serialized by name. None is 0 and therefore the default.
 */
using System.Text.Json.Serialization;
namespace Galvotec.Pos.Licensing;

[JsonConverter(typeof(JsonStringEnumConverter<UsbKeyPolicy>))]
public enum UsbKeyPolicy
{
    None = 0,
    Warn = 1,
    Restrict = 2
}
