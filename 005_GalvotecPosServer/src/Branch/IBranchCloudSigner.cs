/*
 * Declares a contract that turns a route string into a header string.
 */
namespace Galvotec.Pos.Server.Branch;

public interface IBranchCloudSigner
{
    string CreateHeader(string route);
}
