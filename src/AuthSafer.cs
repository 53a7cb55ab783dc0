/*
 * Plain data shapes for user records of the AuthSafer endpoints: a payload for creating a user,
 * one for updating, a role assignment request, and the full user record with its environments,
 * roles and claims. The classes hold no logic. AuthSaferService.CreateUser and AssingRole
 * serialize AuthSaferUserCreate and AssignRole with System.Text.Json web defaults, so their
 * property names reach the server in camelCase.
 */
namespace LorlaNor.Services;

/// <summary>
/// Body sent by CreateUser; one user can be placed in several environments at once by listing them
/// in UserEnvironment.
/// </summary>
public class AuthSaferUserCreate
{
    public string Email { get; set; }
    public string PhoneNumber { get; set; }
    public string Password { get; set; }
    public List<Userenvironment> UserEnvironment { get; set; }
    public int CompanyCode { get; set; }
}

public class AuthSaferUserUpdate
{
    public string PhoneNumber { get; set; }
    public bool PhoneNumberConfirmed { get; set; }
    public bool TwoFactorEnabled { get; set; }
    public bool EmailConfirmed { get; set; }
    public bool LockoutEnabled { get; set; }
    public List<Userenvironment> UserEnvironment { get; set; }
    public int CompanyCode { get; set; }
    public DateTime? LockoutEnd { get; set; }
}

public class Userenvironment
{
    public string Name { get; set; }
}

public class AssignRole
{
    public string UserId { get; set; }
    public string RoleName { get; set; }
}

/// <summary>
/// Full user record shape; lockout state is carried in both LockoutEnd and LockedUntilDate as
/// separate nullable fields, and environments, roles and claims are arrays rather than lists.
/// </summary>
public class AuthSaferUser
{
    public string Id { get; set; }
    public string UserName { get; set; }
    public string Email { get; set; }
    public bool EmailConfirmed { get; set; }
    public string PhoneNumber { get; set; }
    public bool PhoneNumberConfirmed { get; set; }
    public bool TwoFactorEnabled { get; set; }
    public bool GoogleTwoFactorAuthentication { get; set; }
    public bool EmailTwoFactorAuthentication { get; set; }
    public bool SmsTwoFactorAuthentication { get; set; }
    public int AccessFailedCount { get; set; }
    public bool LockoutEnabled { get; set; }
    public DateTime? LockoutEnd { get; set; }
    public DateTime? LockedUntilDate { get; set; }
    public Userenvironment[] UserEnvironment { get; set; }
    public int CompanyCode { get; set; }
    public bool IsLockedOut { get; set; }
    public Userrole[] UserRoles { get; set; }
    public Userclaim[] UserClaims { get; set; }
}

public class Userrole
{
    public string Id { get; set; }
    public string Name { get; set; }
}

public class Userclaim
{
    public string Type { get; set; }
    public string Value { get; set; }
}
