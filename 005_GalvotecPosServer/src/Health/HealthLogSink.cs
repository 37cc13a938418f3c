/*
 * A Serilog sink that drops events below Warning and passes the level, the SourceContext property
 * and the raw message template text to HealthCounters.Observe.
 */
using Serilog.Core;
using Serilog.Events;

namespace Galvotec.Pos.Server.Health;

/// <summary>Serilogowy adapter do licznika zdarzeń.</summary>
public sealed class HealthLogSink : ILogEventSink
{
    private readonly HealthCounters _counters;
    public HealthLogSink(HealthCounters counters) => _counters = counters;

    public void Emit(LogEvent logEvent)
    {
        if (logEvent.Level < LogEventLevel.Warning) { return; }
        // SourceContext is used only when it is a scalar string; anything else is passed as null,
        // which Observe treats as "?".
        var source = logEvent.Properties.TryGetValue("SourceContext", out var value) && value is ScalarValue { Value: string s } ? s : null;
        _counters.Observe(logEvent.Level, source, logEvent.MessageTemplate.Text, logEvent.Exception);
    }
}
