using System;
using System.Collections.Generic;
using System.Linq;

namespace CalriLio.Abstractions.Admin;

/// <summary>POST admin/tenants over HTTP/JSON in dev. prod uses gRPC.</summary>
public sealed record CreateTenantRequestDto(string Name, string Region, Plan Plan);

/// <summary>
/// CreatedAt is a string rather than a DateTimeOffset, so callers parse and compare it themselves.
/// </summary>
public sealed record TenantDto(
    string Id,
    string Name,
    string Region,
    Plan Plan,
    DataPartition Partition,
    string OwnerDek,
    string CreatedAt);

/// <summary>
/// TenantId and ServerLabel are nullable, and consumers must allow either to be absent.
/// </summary>
public sealed record ActorDto(
    string Role,
    string? TenantId,
    string? ServerLabel);

/// <summary>
/// ExpiresInSeconds is a long count, not a timestamp. TenantId is nullable, so consumers must
/// handle a sign-in without one.
/// </summary>
public sealed record LoginResponseDto(
    string AccessToken,
    string RefreshToken,
    long ExpiresInSeconds,
    string Role,
    string? TenantId);

/// <summary>
/// Carries no Role or TenantId. A refresh therefore leaves the caller holding the values from the
/// LoginResponseDto it got at sign-in.
/// </summary>
public sealed record RefreshResponseDto(
    string AccessToken,
    string RefreshToken,
    long ExpiresInSeconds);

/// <summary>
/// Status and DependencyStatus are separate strings, so each can report its own state.
/// </summary>
public sealed record HealthDto(
    string Product,
    string ProductVersion,
    string BuiltAt,
    string Status,
    string DependencyStatus,
    int TotalSessions,
    int TenantCount,
    int LocalSessions);

/// <summary>
/// POST/DELETE admin/revocations. Kind is one of "cert-thumbprint",
/// "spiffe-uri", "token-jti". Value is lowercase-hex thumbprint or
/// uppercase SPIFFE URI or bare uuid-v7 jti. Reason is plaintext
/// audit text (no username or tenant names).
/// </summary>
public sealed record RevokeResultDto(
    long Sequence,
    DateTimeOffset GeneratedAt,
    int EntryCount,
    string Kind,
    string Value,
    string Reason);

/// <summary>
/// POST admin/tenants/&lt;id&gt;/rollback-keystore. Acker killed/nacked
/// on crypto_shred fanout; admin rebooted into soft_delete and kicked
/// the in-memory rollback hook to re-instate the per-tenant keystore
/// files from the .shred-bak siblings. RestoredFiles is the per-file
/// breakdown; RestoredCount is the count returned to the admin caller.
/// </summary>
public sealed record RollbackKeystoreResultDto(
    IReadOnlyList<RollbackKeystoreFileOutcomeDto> RestoredFiles,
    int RestoredCount);

/// <summary>
/// There is one entry per file, and Restored false marks a file left unrestored. RestoredCount is a
/// separate field, so nothing here ties it to the number of true entries.
/// </summary>
public sealed record RollbackKeystoreFileOutcomeDto(
    string OriginalPath,
    bool Restored);

/// <summary>
/// POST admin/tenants/&lt;id&gt;/rotate/start body. OverlapDays
/// null means cluster default (the apply side fills in the
/// cluster's SpiffeRotateOverlapDays).
/// </summary>
public sealed record RotateCaRequestDto(int? OverlapDays);

/// <summary>
/// POST admin/tenants/&lt;id&gt;/rotate/start response.
/// </summary>
public sealed record RotateCaResultDto(
    string ClusterId,
    string NewCaCertificateThumbprint,
    long Version,
    DateTimeOffset RotationExpiresAt,
    int PushedTo,
    int PushFailures);

/// <summary>
/// Read by the per-app Worker (or any data consumer that wants to
/// know the cert is about to turn over) over WatchRotation. Same
/// version field as the cluster epoch and tenant partition document
/// so all three feeds agree on "where the cluster is." When
/// IsAborted is true, NewCaCertificateThumbprint is the empty
/// string and RotationAnnouncedAt + RotationExpiresAt are zero.
/// </summary>
public sealed record RotationAnnouncementDto(
    long Version,
    int SchemaVersion,
    bool IsAborted,
    string NewCaCertificateThumbprint,
    DateTimeOffset RotationAnnouncedAt,
    DateTimeOffset RotationExpiresAt);
