/*
 * Carries an HTTP-style status and a cloud error code with the message.
 */
namespace Galvotec.Pos.Server.Insights;

public sealed class InsightsCloudException(int status, string code, string message) : Exception(message)
{
    public int Status { get; } = status;
    public string Code { get; } = code;
}
