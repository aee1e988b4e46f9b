namespace CalriLio.Abstractions.Hub;

/// <summary>How an App instance is meant to be shared (a UX hint, not a permission).</summary>
public enum SharingPolicy
{
    Solo,
    SharedWorkspace,
    ObserveOnly,
}
