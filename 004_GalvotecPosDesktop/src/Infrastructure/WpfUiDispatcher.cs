/*
 * Implements IUiDispatcher over a WPF Dispatcher, and also provides a variant that runs everything
 * on the calling thread.
 */
using System.Windows.Threading;
using Galvotec.Pos.Contracts;

namespace Galvotec.Pos.Desktop.Infrastructure;

public sealed class WpfUiDispatcher : IUiDispatcher
{
    readonly Dispatcher dispatcher;

    public WpfUiDispatcher(Dispatcher dispatcher)
    {
        this.dispatcher = dispatcher;
    }

    public bool CheckAccess() => dispatcher.CheckAccess();

    public void Post(Action action)
    {
        // On the UI thread the action runs synchronously, before Post returns.
        if (dispatcher.CheckAccess())
        {
            action();
            return;
        }

        dispatcher.BeginInvoke(action, DispatcherPriority.Normal);
    }
}

/// <summary>
/// Every action runs inline, with no thread switching.
/// </summary>
public sealed class ImmediateUiDispatcher : IUiDispatcher
{
    public bool CheckAccess() => true;

    public void Post(Action action) => action();
}
