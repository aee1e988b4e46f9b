namespace CalriLio.Abstractions.Admin;

/// <summary>A hub tenant's plan, as the tenant-admin DTOs carry it.</summary>
public enum Plan
{
}
