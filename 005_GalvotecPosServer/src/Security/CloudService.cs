/*
 * Names the cloud services as string constants, each equal to its own identifier through nameof.
 */
namespace Galvotec.Pos.Server.Security;

public static class CloudService
{
    public const string Loyalty = nameof(Loyalty);
    public const string Delivery = nameof(Delivery);
    public const string Licensing = nameof(Licensing);
}
