// Stand-in for the WinRT progress callback of an async operation.
namespace Windows.Foundation;

public delegate void AsyncOperationProgressHandler<TResult, TProgress>(
    AsyncOperationWithProgress<TResult, TProgress> asyncInfo, TProgress progressInfo);
