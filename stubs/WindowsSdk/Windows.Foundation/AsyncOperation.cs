// Stand-in for a WinRT IAsyncOperation<TResult>: an operation whose answer is already known.
namespace Windows.Foundation;

public class AsyncOperation<TResult>(TResult result)
{
    public Task<TResult> AsTask(CancellationToken ct = default) =>
        ct.IsCancellationRequested ? Task.FromCanceled<TResult>(ct) : Task.FromResult(result);
}
