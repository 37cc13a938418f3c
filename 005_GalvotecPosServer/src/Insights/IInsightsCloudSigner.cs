/*
 * Mirrors the branch signer contract: a route string goes in and a header string comes out.
 */
namespace Galvotec.Pos.Server.Insights;

public interface IInsightsCloudSigner
{
    string CreateHeader(string route);
}
