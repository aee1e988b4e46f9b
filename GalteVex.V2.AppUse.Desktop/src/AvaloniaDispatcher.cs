/*
 * Runs a delegate on the Avalonia UI thread, inline with an already-completed task when called
 * from that thread, otherwise queued through InvokeAsync.
 */
using Avalonia.Threading;

namespace GalteVex.V2.AppUse.Desktop;

public static class AvaloniaDispatcher
{
    public static Task<T> OnUiThreadAsync<T>(Func<T> body)
    {
        if (Dispatcher.UIThread.CheckAccess())
        {
            // An exception from body here is thrown synchronously instead of faulting the task.
            return Task.FromResult(body());
        }
        return Dispatcher.UIThread.InvokeAsync(body).GetTask();
    }

    public static Task OnUiThreadAsync(Action body)
    {
        if (Dispatcher.UIThread.CheckAccess())
        {
            body();
            return Task.CompletedTask;
        }
        return Dispatcher.UIThread.InvokeAsync(body).GetTask();
    }
}
