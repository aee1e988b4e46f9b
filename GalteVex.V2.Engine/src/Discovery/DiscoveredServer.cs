/*
 * Record with value equality holding one server's endpoint, identity details and last-seen time.
 */
using System;

namespace GalteVex.V2.Engine.Discovery;

public sealed record DiscoveredServer(
    string Name,
    string Host,
    int Port,
    string GovernanceMode,
    string Fingerprint,
    string Version,
    DateTime LastSeenUtc);
