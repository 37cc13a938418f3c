/*
 * Basis of a fiscal link, written to JSON by member name and numbered from 1.
 */
using System.Text.Json.Serialization;
namespace Galvotec.Pos.Licensing;

[JsonConverter(typeof(JsonStringEnumConverter<FiscalLinkBasis>))]
public enum FiscalLinkBasis
{
    Paid = 1,
    Included = 2,
    Contract = 3,
}
