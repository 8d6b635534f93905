namespace QuadaLio.ViewModels;

/// <summary>
/// Group member roles as the server numbers them (3 owner, 2 admin, 1 member).
/// </summary>
public enum GroupRole
{
    Member = 1,
    Admin = 2,
    Owner = 3
}
