/*
 * Stand-in for the identity server that the management SDK calls. It publishes a discovery
 * document and a key set, issues opaque client-credentials tokens to the client in its settings,
 * and keeps users in memory behind the api/external/users endpoints, which need such a token.
 */
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using ELTEFEN.IdentyQuant.ManagementWebModels.Filters;
using ELTEFEN.IdentyQuant.ManagementWebModels.Models;
using ELTEFEN.IdentyQuant.ManagementWebModels.Params;

// Serves a discovery document and a key set whose addresses come from each request's own scheme,
// host and base path. It issues random hex tokens for client-credentials requests that carry the
// configured id and secret. Users are kept in memory behind a filter that admits only an unexpired
// issued token.
var app = WebApplication.Create(args);
var key = RSA.Create(2048).ExportParameters(false);
var tokens = new ConcurrentDictionary<string, DateTimeOffset>();
var users = new ConcurrentDictionary<string, UserModel>();

string Issuer(HttpRequest request) => $"{request.Scheme}://{request.Host}{request.PathBase}/";

app.MapGet("/.well-known/openid-configuration", (HttpRequest request) => Results.Json(new
{
    issuer = Issuer(request),
    token_endpoint = Issuer(request) + "connect/token",
    jwks_uri = Issuer(request) + "jwks",
    grant_types_supported = new[] { "client_credentials" },
    token_endpoint_auth_methods_supported = new[] { "client_secret_post" },
}));

app.MapGet("/jwks", () => Results.Json(new
{
    keys = new[] { new { kty = "RSA", use = "sig", kid = "stand-in", n = Base64Url.EncodeToString(key.Modulus), e = Base64Url.EncodeToString(key.Exponent) } },
}));

app.MapPost("/connect/token", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    if (form["grant_type"] != "client_credentials")
    {
        return Results.BadRequest(new { error = "unsupported_grant_type" });
    }
    if (form["client_id"] != app.Configuration["ClientId"] || form["client_secret"] != app.Configuration["ClientSecret"])
    {
        return Results.BadRequest(new { error = "invalid_client" });
    }
    var lifetime = app.Configuration.GetValue<int>("TokenLifetimeSeconds");
    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    tokens[token] = DateTimeOffset.UtcNow.AddSeconds(lifetime);
    return Results.Json(new { access_token = token, token_type = "Bearer", expires_in = lifetime });
});

var api = app.MapGroup("/api/external/users").AddEndpointFilter(async (context, next) =>
{
    var header = context.HttpContext.Request.Headers.Authorization.ToString();
    var issued = header.StartsWith("Bearer ") && tokens.TryGetValue(header["Bearer ".Length..], out var expiry) && expiry > DateTimeOffset.UtcNow;
    return issued ? await next(context) : Results.Unauthorized();
});

api.MapPost("/search", (UserFilter filter) => users.Values.Where(user => filter?.Email is null || user.Email?.Contains(filter.Email) == true));

api.MapGet("/find", (string email, string id) =>
{
    var user = id is not null ? users.GetValueOrDefault(id) : users.Values.FirstOrDefault(user => email is not null && user.Email == email);
    return user is null ? Results.NotFound() : Results.Ok(user);
});

api.MapPost("", (RegisterUserParam param) =>
{
    var user = new UserModel { Id = Guid.NewGuid().ToString("N"), Email = param.Email };
    users[user.Id] = user;
    return user;
});

api.MapPatch("/{id}", (string id, PatchUserParam param) =>
{
    if (!users.TryGetValue(id, out var user))
    {
        return Results.NotFound();
    }
    user.Email = param.Email ?? user.Email;
    return Results.Ok(user);
});

api.MapDelete("/{id}", (string id) => users.TryRemove(id, out _) ? Results.NoContent() : Results.NotFound());

app.Run();
