/*
 * Exception naming the server tier, limit name and numeric limit that a configuration change
 * exceeded.
 */
using System;

namespace GalteVex.V2.Core.Licensing;

/// <summary>A server-app configuration change that exceeds the root's plan entitlement.</summary>
public sealed class ServerPlanLimitExceededException : Exception
{
    /// <summary>
    /// For example, tier Personal, limitName "API keys" and limit 5 give "the Personal plan allows
    /// 5 API keys; upgrade to add more".
    /// </summary>
    public ServerPlanLimitExceededException(ServerTier tier, string limitName, int limit)
        : base($"the {tier} plan allows {limit} {limitName}; upgrade to add more")
    {
        Tier = tier;
        LimitName = limitName;
        Limit = limit;
    }

    public ServerTier Tier { get; }

    public string LimitName { get; }

    public int Limit { get; }
}
