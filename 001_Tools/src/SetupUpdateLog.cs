/*
 * Adapts the setup tool's Log to the update library's IUpdateLog, so update code, such as the
 * scheduled-task install, writes into the same log; errors become Err lines with the exception
 * message appended.
 */
using Galvotec.Setup.Tools;
using Galvotec.Update;

/// <summary>Güncelleme çekirdeğinin günlüğünü kurulum aracının günlüğüne yönlendirir.</summary>
internal sealed class SetupUpdateLog : IUpdateLog
{
    private readonly Log _log;

    public SetupUpdateLog(Log log)
    {
        _log = log;
    }

    public void Info(string message)
    {
        _log.Info(message);
    }

    public void Warn(string message)
    {
        _log.Warn(message);
    }

    public void Error(string message, Exception? ex = null)
    {
        _log.Err(ex == null ? message : message + " " + ex.Message);
    }
}
