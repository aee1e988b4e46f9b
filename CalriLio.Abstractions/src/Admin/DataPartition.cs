namespace CalriLio.Abstractions.Admin;

/// <summary>Where a hub tenant's data is kept, as the tenant-admin DTOs carry it.</summary>
public enum DataPartition
{
}
