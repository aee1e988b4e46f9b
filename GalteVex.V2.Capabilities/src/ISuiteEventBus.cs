using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace GalteVex.V2.Capabilities;

/// <summary>
/// The suite's event bus: any app can publish <see cref="SuiteEvent"/>s; handlers subscribe.
/// </summary>
public interface ISuiteEventBus
{
    /// <summary>
    /// Publishing returns without awaiting handlers.
    /// </summary>
    void Publish(SuiteEvent evt);

    /// <summary>
    /// Dispose the returned handle to stop receiving events; handlers receive a token for
    /// cooperative cancellation.
    /// </summary>
    IDisposable Subscribe(Func<SuiteEvent, CancellationToken, Task> handler);
}

/// <summary>
/// Payload keys of a <see cref="SuiteEvent"/>.
/// </summary>
public static class SuiteEventParams
{
    public const string From = "from";
    public const string Subject = "subject";
    public const string Preview = "preview";
    public const string HasAttachments = "hasAttachments";
    public const string AccountId = "accountId";
    public const string FolderId = "folderId";
    public const string MessageId = "messageId";
    public const string Sender = "sender";
    /// <summary>
    /// Same "text" spelling as CapabilityArgs.Text.
    /// </summary>
    public const string Text = "text";
    public const string RoomId = "roomId";
    public const string Path = "path";
    public const string Title = "title";
}
