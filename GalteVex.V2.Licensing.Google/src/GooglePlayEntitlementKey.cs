namespace GalteVex.V2.Licensing.Google;

/// <summary>Pinned RSA public key (SPKI) for verifying worker-minted Google entitlements offline.</summary>
internal static class GooglePlayEntitlementKey
{
    /// <summary>Must match the verification worker's signing key.</summary>
    public const string PublicKeySpkiBase64 =
        "MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAvfeslkA8KJarp4w6U+pbSIxaoaf/ZUpa6rECKajLe0lgkIfTxk2//sIXv0L5W9zDDszG17" +
        "3E2bHfDKWgfqr8TKKsC5N8H3c6u6gtQqGcseV41sGSRQ2hoyOHCcIav7Z1up+9+s1auNWfy5dBt/AKRWwiNcUQ30a3WrajAJH0fyUknDV4+vLiKGip" +
        "AEmqtphIkd+t4mYdinIH9dkDQoDq8Lnfys/XnOwkggLJ21Yf6q4XK/WaZLjYBcHpNVgWK+4zx9PyWuXvZjvL7mn+PrBbHK3YE6gBy97/QCRpsMe4ak" +
        "dhs0+YPM7QN3NFEiH1/oex9Cl7CO9QPek/q0eoVGCdmQIDAQAB";
}
