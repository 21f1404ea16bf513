/*
 * Defines the user operations offered against the identity server. FindRequired methods throw when
 * no user is returned, while Find methods return null instead.
 */
using ELTEFEN.IdentyQuant.ManagementWebModels.Filters;
using ELTEFEN.IdentyQuant.ManagementWebModels.Models;
using ELTEFEN.IdentyQuant.ManagementWebModels.Params;

namespace ELTEFEN.IdentyQuant.ManagementSdk.Interfaces;

public interface IIdentityManagementService
{
    /// <summary>
    /// A null filter is allowed and is sent as the search body.
    /// </summary>
    Task<IEnumerable<UserModel>> GetUsersAsync(UserFilter filter = null);
    Task<UserModel> FindRequiredUserByEmailAsync(string email);
    Task<UserModel> FindUserByEmailAsync(string email);
    Task<UserModel> FindRequiredUserByIdAsync(string id);
    Task<UserModel> FindUserByIdAsync(string id);
    Task<UserModel> RegisterUserAsync(RegisterUserParam userParam);
    Task<UserModel> PatchUserAsync(string userId, PatchUserParam userParam);
    Task DeleteUserAsync(string id);
}
