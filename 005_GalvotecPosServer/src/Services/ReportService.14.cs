namespace Galvotec.Pos.Server.Services;

public sealed partial class ReportService
{
}
