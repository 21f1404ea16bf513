/*
 * Runs each user job of the SDK, wired as the README says, against the stand-in identity server
 * hosted on a loopback socket, then the SDK's rules for missing users, expired tokens and a
 * refused client secret.
 */
using ELTEFEN.IdentyQuant.ManagementSdk.Extensions;
using ELTEFEN.IdentyQuant.ManagementSdk.Interfaces;
using ELTEFEN.IdentyQuant.ManagementWebModels.Filters;
using ELTEFEN.IdentyQuant.ManagementWebModels.Models;
using ELTEFEN.IdentyQuant.ManagementWebModels.Params;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using OpenIddict.Client;

namespace ELTEFEN.IdentyQuant.ManagementSdk.Tests;

/// <summary>
/// Hosts the identity server's Program on a real Kestrel loopback socket, shared by every test in
/// the class through the xUnit class fixture. Each test drives the management service over HTTP
/// against that server. Connect builds a fresh container with an OpenIddict client-credentials
/// registration aimed at a given server, so a test can use another secret or another server. The
/// in-memory users persist across the tests of a class, so tests mostly register users with unique
/// emails and assert only on those.
/// </summary>
public sealed class IdentityServerHost : IDisposable
{
    public WebApplicationFactory<Program> Server { get; } = Start(new WebApplicationFactory<Program>());

    public static WebApplicationFactory<Program> Start(WebApplicationFactory<Program> server)
    {
        // Port 0 lets the operating system pick a free port. Kestrel gives the OpenIddict client's
        // own System.Net.Http client a real address to reach instead of an in-memory test server.
        server.UseKestrel(options => options.Listen(System.Net.IPAddress.Loopback, 0));
        // The server must be started before Connect reads ClientOptions.BaseAddress for the
        // issuer.
        server.StartServer();
        return server;
    }

    public void Dispose() => Server.Dispose();
}

public class IdentityManagementServiceTests(IdentityServerHost host) : IClassFixture<IdentityServerHost>
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own service and container
    /// but the same server.
    /// </summary>
    private readonly IIdentityManagementService _users = Connect(host.Server);

    private static IIdentityManagementService Connect(WebApplicationFactory<Program> server, string secret = "management-secret")
    {
        var registration = new OpenIddictClientRegistration { Issuer = server.ClientOptions.BaseAddress, ClientId = "management", ClientSecret = secret };
        var services = new ServiceCollection();
        services.AddOpenIddict().AddClient(options =>
        {
            options.AllowClientCredentialsFlow();
            options.DisableTokenStorage();
            options.UseSystemNetHttp();
            options.AddRegistration(registration);
        });
        services.AddIdentityManagementService(registration);
        return services.BuildServiceProvider().GetRequiredService<IIdentityManagementService>();
    }

    /// <summary>
    /// The default email is a fresh GUID so that email lookups and searches cannot match a user
    /// that another test registered.
    /// </summary>
    private Task<UserModel> RegisterAsync(string email = null) => _users.RegisterUserAsync(new RegisterUserParam { Email = email ?? $"{Guid.NewGuid()}@example.com" });

    [Fact]
    public async Task RegisterReturnsTheStoredUser()
    {
        var user = await RegisterAsync("new@example.com");
        Assert.NotNull(user.Id);
        Assert.Equal("new@example.com", user.Email);
    }

    [Fact]
    public async Task FindsAUserByEmail()
    {
        var user = await RegisterAsync();
        Assert.Equal(user.Id, (await _users.FindRequiredUserByEmailAsync(user.Email)).Id);
        Assert.Equal(user.Id, (await _users.FindUserByEmailAsync(user.Email)).Id);
    }

    [Fact]
    public async Task FindsAUserById()
    {
        var user = await RegisterAsync();
        Assert.Equal(user.Email, (await _users.FindRequiredUserByIdAsync(user.Id)).Email);
        Assert.Equal(user.Email, (await _users.FindUserByIdAsync(user.Id)).Email);
    }

    [Fact]
    public async Task PatchSetsTheEmail()
    {
        var user = await RegisterAsync();
        var patched = await _users.PatchUserAsync(user.Id, new PatchUserParam { Email = $"patched-{user.Email}" });
        Assert.Equal($"patched-{user.Email}", patched.Email);
    }

    [Fact]
    public async Task DeleteRemovesTheUser()
    {
        var user = await RegisterAsync();
        await _users.DeleteUserAsync(user.Id);
        Assert.Null(await _users.FindUserByIdAsync(user.Id));
    }

    [Fact]
    public async Task SearchMatchesTheFilterAndNullReturnsEveryUser()
    {
        var tag = Guid.NewGuid().ToString("N");
        var first = await RegisterAsync($"first-{tag}@example.com");
        var second = await RegisterAsync();
        // Only the first user's email contains the tag, so the search must return exactly that id.
        Assert.Equal([first.Id], (await _users.GetUsersAsync(new UserFilter { Email = tag })).Select(user => user.Id));
        // The unfiltered search also returns users from other tests, so only containment is
        // checked.
        var all = (await _users.GetUsersAsync()).Select(user => user.Id).ToList();
        Assert.Contains(first.Id, all);
        Assert.Contains(second.Id, all);
    }

    [Fact]
    public async Task MissingUsersThrowOnRequiredLookupsAndAreNullOtherwise()
    {
        // Required lookups, patch and delete of an unknown user must throw HttpRequestException,
        // while the plain lookups give null.
        await Assert.ThrowsAsync<HttpRequestException>(() => _users.FindRequiredUserByEmailAsync("nobody@example.com"));
        await Assert.ThrowsAsync<HttpRequestException>(() => _users.FindRequiredUserByIdAsync("missing"));
        Assert.Null(await _users.FindUserByEmailAsync("nobody@example.com"));
        Assert.Null(await _users.FindUserByIdAsync("missing"));
        await Assert.ThrowsAsync<HttpRequestException>(() => _users.PatchUserAsync("missing", new PatchUserParam { Email = "x@example.com" }));
        await Assert.ThrowsAsync<HttpRequestException>(() => _users.DeleteUserAsync("missing"));
    }

    [Fact]
    public async Task AnExpiredTokenIsFetchedAgain()
    {
        // This separate server issues tokens that live one second. The 1.5-second delay lets the
        // first token expire, so the second call succeeds only if the client fetches a new token
        // instead of resending the expired one.
        using var server = IdentityServerHost.Start(new WebApplicationFactory<Program>().WithWebHostBuilder(builder => builder.UseSetting("TokenLifetimeSeconds", "1")));
        var users = Connect(server);
        var user = await users.RegisterUserAsync(new RegisterUserParam { Email = "short@example.com" });
        await Task.Delay(1500);
        Assert.Equal(user.Id, (await users.FindRequiredUserByIdAsync(user.Id)).Id);
    }

    [Fact]
    public async Task AWrongClientSecretMakesTheCallThrow()
    {
        // The token endpoint refuses the wrong secret with invalid_client. That must surface as
        // OpenIddict's ProtocolException, not as an HTTP error from the user endpoints.
        await Assert.ThrowsAsync<OpenIddict.Abstractions.OpenIddictExceptions.ProtocolException>(() => Connect(host.Server, "wrong-secret").GetUsersAsync());
    }
}
