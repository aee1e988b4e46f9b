namespace GalteVex.V2.Labs;

public enum LabsReleaseVerdict
{
    Ok,
    Expired,
    VerificationRequired
}
