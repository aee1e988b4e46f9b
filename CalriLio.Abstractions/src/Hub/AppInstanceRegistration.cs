namespace CalriLio.Abstractions.Hub;

/// <summary>
/// One running App becomes a "callee" the hub exposes to the agent.
/// Tokens are entra person tokens by default.
/// </summary>
/// <param name="OwnerTenantId">
/// The entra tenant of the App's owner. Optional in the contract for forward-compat with
/// pre-multi-party apps; if null, hosts MUST treat the App as same-tenant-only (i.e.,
/// reject cross-tenant calls).
/// </param>
/// <param name="OwnerObjectId">
/// The entra objectId of the App's owner user. Combined with <paramref name="OwnerTenantId"/>
/// this gives a fully-qualified principal.
/// </param>
/// <param name="ToolAcls">
/// OPTIONAL per-tool allow/deny principal lists. Most apps leave this null and rely on
/// the implicit-owner-only default (only the registering user can call). Set this to
/// publish specific callers — e.g. <c>take_noted_action</c> open to the App's user, and
/// <c>settings_change</c> restricted to a specific admin group.
/// </param>
/// <param name="AppClientId">
/// The entra <c>appId</c> of the multi-party <b>client</b> app the App uses to call out
/// to other apps. The host validator reads this to verify that the inbound user token's
/// <c>appid</c> claim equals the App's declared client. The same-tenant + ACL match still
/// applies; this is an additional gate for App identity.
///
/// Optional in the contract: pre-multi-party apps and hosts may leave it null. Hosts
/// that DO require it should treat null-on-multi-party-path as a misconfiguration.
/// </param>
/// <param name="Sharing">
/// Optional UX hint about how this App instance should be shared
/// (<c>solo</c> / <c>shared-workspace</c> / <c>observe-only</c>).
/// Does not affect the security claim — <see cref="ToolAcls"/> remains the
/// runtime permission gate.
/// </param>
public sealed record AppInstanceRegistration(
    string          InstanceId,
    string          AppId,
    string          AppName,
    string          AppVersion,
    string          Url,
    string          MessagesUrl,
    string          Token,
    int             Pid,
    string          StartedAt,                                  // ISO-8601 UTC
    AppLaunchManifest? Launch       = null,
    string?         OwnerTenantId   = null,
    string?         OwnerObjectId   = null,
    IReadOnlyList<InstanceToolAcl>? ToolAcls = null,
    string?         AppClientId     = null,
    SharingPolicy?  Sharing         = null);
