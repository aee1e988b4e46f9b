/*
 * Names the failure categories that a call to App.Server can be sorted into.
 */
using System.Net.Http;
using System.Text.Json;

namespace GalteVex.V2.AppServer.Client;

public enum AppServerErrorKind
{
    AuthInvalid,
    OrgMembershipRequired,
    LicenseRequired,
    RateLimited,
    ContentBlocked,
    ServerError,
    Unreachable,
}
