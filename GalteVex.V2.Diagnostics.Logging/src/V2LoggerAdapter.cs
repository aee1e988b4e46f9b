using Microsoft.Extensions.Logging;

namespace GalteVex.V2.Diagnostics.Logging;

/// <summary>
/// Open-generic <see cref="ILogger{TCategoryName}"/> that writes through the app's single
/// <see cref="ILoggerFactory"/>, so every ILogger&lt;T&gt; feeds the shared log file.
/// </summary>
public sealed class V2LoggerAdapter<T>(ILoggerFactory factory) : ILogger<T>
{
    private readonly ILogger _inner = factory.CreateLogger<T>();

    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => _inner.BeginScope(state);

    public bool IsEnabled(LogLevel logLevel) => _inner.IsEnabled(logLevel);

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        => _inner.Log(logLevel, eventId, state, exception, formatter);
}
