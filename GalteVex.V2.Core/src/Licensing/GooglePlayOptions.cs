/*
 * Google Play purchase settings: the purchase verification endpoint and the offered plans, which
 * start as an empty list.
 */
using System.Collections.Generic;

namespace GalteVex.V2.Core.Licensing;

public sealed class GooglePlayOptions
{
    public string VerificationEndpointUrl { get; set; } = "https://registration.licensing.example/v1/google-play/verify";
    public List<GooglePlan> Plans { get; set; } = new();
}
