namespace CalriLio.Abstractions;

/// <summary>Persistence for audit entries. Failures are swallowed (best-effort); a broken log must never break a tool call.</summary>
public interface IAppUseAuditSink
{
    /// <summary>Persists an audit entry.</summary>
    Task WriteAsync(AppUseAuditEntry entry, CancellationToken ct);
}
