namespace Galvotec.Pos.Fiscal.Adapters.Gmp;

/// <summary>
/// Deadline state of a polling wait: PavoFiscalAdapter.ExtendDeadline moves <see cref="deadline"/>
/// one <see cref="window"/> ahead, never past <see cref="hardDeadline"/>.
/// </summary>
internal struct PollDeadline
{
    public DateTimeOffset deadline;
    public TimeSpan window;
    public DateTimeOffset hardDeadline;
}
