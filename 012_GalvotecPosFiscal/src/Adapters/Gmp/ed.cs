namespace Galvotec.Pos.Fiscal.Adapters.Gmp;

/// <summary>
/// Obfuscated helper name kept as the code uses it: the deadline state of a polling wait
/// (PavoFiscalAdapter.ExtendDeadline moves <see cref="deadline"/> one <see cref="window"/> ahead,
/// never past <see cref="hardDeadline"/>).
/// </summary>
#pragma warning disable CS8981 // the lower-case name is the one the code uses
internal struct ed
{
    public DateTimeOffset deadline;
    public TimeSpan window;
    public DateTimeOffset hardDeadline;
}
