/*
 * Calls the identity server's external user endpoints for searching, looking up, registering,
 * patching and deleting users. Every public method first runs RefreshAuthTokenIfExpiredAsync,
 * which gets a client-credentials token through OpenIddict for the configured registration. It
 * stores that token as the bearer header on the injected HttpClient and records its expiry. Each
 * request then goes to a relative path, which resolves against the client's base address. Required
 * lookups throw when no user comes back, and plain lookups return null on any non-success status.
 */
using ELTEFEN.IdentyQuant.ManagementSdk.Interfaces;
using ELTEFEN.IdentyQuant.ManagementSdk.Models;
using ELTEFEN.IdentyQuant.ManagementWebModels.Filters;
using ELTEFEN.IdentyQuant.ManagementWebModels.Models;
using ELTEFEN.IdentyQuant.ManagementWebModels.Params;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Options;
using OpenIddict.Client;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Web;
using static OpenIddict.Client.OpenIddictClientModels;

namespace ELTEFEN.IdentyQuant.ManagementSdk.Services;

public class IdentityManagementService : IIdentityManagementService
{
    private readonly HttpClient _httpClient;
    private readonly OpenIddictClientService _openIddictService;
    private readonly OpenIddictClientRegistration _managementRegistration;

    /// <summary>
    /// The registration is read from options only once, so the same registration id and scopes are
    /// used for every token request.
    /// </summary>
    public IdentityManagementService(HttpClient httpClient, OpenIddictClientService openIddictClientService, IOptions<IdentyQuantManagementOptions> openIdOptions)
    {
        _httpClient = httpClient;
        _openIddictService = openIddictClientService;
        _managementRegistration = openIdOptions.Value.Registration;
    }
    public async Task<IEnumerable<UserModel>> GetUsersAsync(UserFilter filter = null)
    {
        await RefreshAuthTokenIfExpiredAsync();
        // A null filter is serialized as a JSON null body rather than being omitted.
        var result = await _httpClient.PostAsJsonAsync("api/external/users/search", filter);
        result.EnsureSuccessStatusCode();
        var users = await result.Content.ReadFromJsonAsync<IEnumerable<UserModel>>();
        // A body that deserializes to null becomes an empty sequence, so callers never get null.
        return users ?? [];
    }

    public async Task<UserModel> FindRequiredUserByEmailAsync(string email)
    {
        await RefreshAuthTokenIfExpiredAsync();
        // GetFromJsonAsync throws on a non-success status; a null body throws "Not found" instead
        // of returning null.
        return await _httpClient.GetFromJsonAsync<UserModel>(QueryHelpers.AddQueryString("api/external/users/find", "email", email)) ?? throw new Exception("Not found");
    }

    public async Task<UserModel> FindUserByEmailAsync(string email)
    {
        await RefreshAuthTokenIfExpiredAsync();
        var response = await _httpClient.GetAsync(QueryHelpers.AddQueryString("api/external/users/find", "email", email));
        // Any non-success status, not only 404, yields null, and the body is read only on success.
        return response.IsSuccessStatusCode ? await response.Content.ReadFromJsonAsync<UserModel>() : null;
    }

    public async Task<UserModel> FindRequiredUserByIdAsync(string id)
    {
        await RefreshAuthTokenIfExpiredAsync();
        return await _httpClient.GetFromJsonAsync<UserModel>(QueryHelpers.AddQueryString("api/external/users/find", "id", id)) ?? throw new Exception("Not found");
    }

    public async Task<UserModel> FindUserByIdAsync(string id)
    {
        await RefreshAuthTokenIfExpiredAsync();
        var response = await _httpClient.GetAsync(QueryHelpers.AddQueryString("api/external/users/find", "id", id));
        return response.IsSuccessStatusCode ? await response.Content.ReadFromJsonAsync<UserModel>() : null;
    }

    public async Task<UserModel> RegisterUserAsync(RegisterUserParam userParam)
    {
        await RefreshAuthTokenIfExpiredAsync();
        var result = await _httpClient.PostAsJsonAsync("api/external/users", userParam);
        result.EnsureSuccessStatusCode();
        return await result.Content.ReadFromJsonAsync<UserModel>();
    }

    public async Task<UserModel> PatchUserAsync(string userId, PatchUserParam userParam)
    {
        await RefreshAuthTokenIfExpiredAsync();
        // The id is URL-encoded so that it stays a single path segment even if it contains slashes
        // or reserved characters.
        var result = await _httpClient.PatchAsJsonAsync($"api/external/users/{HttpUtility.UrlEncode(userId)}", userParam);
        result.EnsureSuccessStatusCode();
        return await result.Content.ReadFromJsonAsync<UserModel>() ?? throw new Exception("Error parsing patch user reponse");
    }

    public async Task DeleteUserAsync(string userId)
    {
        await RefreshAuthTokenIfExpiredAsync();
        var result = await _httpClient.DeleteAsync($"api/external/users/{HttpUtility.UrlEncode(userId)}");
        result.EnsureSuccessStatusCode();
    }

    #region authentication
    /// <summary>
    /// Null until the first token is fetched, and null again if the server reports no expiry.
    /// </summary>
    private DateTimeOffset? AuthorizationTokenExpiration { get; set; }

    // Lets one call at a time check and refresh the token and the shared header.
    private readonly SemaphoreSlim _tokenLock = new(1, 1);

    private async Task RefreshAuthTokenAsync()
    {
        var tokenResponse = await _openIddictService.AuthenticateWithClientCredentialsAsync(new ClientCredentialsAuthenticationRequest
        {
            RegistrationId = _managementRegistration.RegistrationId,
            Scopes = _managementRegistration.Scopes.ToList(),
        });
        // The header is set on the shared client, so every later request from this instance
        // carries this token until the next refresh.
        _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", tokenResponse.AccessToken);
        AuthorizationTokenExpiration = tokenResponse.AccessTokenExpirationDate;
    }

    private async Task RefreshAuthTokenIfExpiredAsync()
    {
        // A token is reused only while its known expiry is later than now; a first call, a null
        // expiry or a passed expiry all fetch a new one.
        await _tokenLock.WaitAsync();
        try
        {
            if (AuthorizationTokenExpiration is not null && AuthorizationTokenExpiration > DateTimeOffset.Now)
            {
                return;
            }
            await RefreshAuthTokenAsync();
        }
        finally
        {
            _tokenLock.Release();
        }
    }
    #endregion
}
