// Stand-in for a WinRT IAsyncOperationWithProgress<TResult, TProgress>: an operation whose answer is
// already known, so no progress is ever reported.
namespace Windows.Foundation;

public sealed class AsyncOperationWithProgress<TResult, TProgress>(TResult result) : AsyncOperation<TResult>(result)
{
    public AsyncOperationProgressHandler<TResult, TProgress>? Progress { get; set; }
}
