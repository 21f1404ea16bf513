/*
 * Example caller of the management SDK: wires the OpenIddict client and the SDK as the README says,
 * then runs each user job against the identity server whose address is the first argument.
 */
using System.Text.Json;
using ELTEFEN.IdentyQuant.ManagementSdk.Extensions;
using ELTEFEN.IdentyQuant.ManagementSdk.Interfaces;
using ELTEFEN.IdentyQuant.ManagementWebModels.Filters;
using ELTEFEN.IdentyQuant.ManagementWebModels.Params;
using Microsoft.Extensions.DependencyInjection;
using OpenIddict.Client;

// Builds one OpenIddict client-credentials registration and gives the same object to both the
// OpenIddict client and the management service. It then calls the service's user jobs in a fixed
// order against the server named by the first argument, printing each result as JSON. Order
// matters: the lookups, the patch and the delete reuse the ids returned by the two registrations,
// and the last lookup runs after the delete.
var registration = new OpenIddictClientRegistration
{
    Issuer = new Uri(args.Length > 0 ? args[0] : "http://127.0.0.1:5000/"),
    ClientId = "management",
    ClientSecret = "management-secret",
};
var services = new ServiceCollection();
services.AddOpenIddict().AddClient(options =>
{
    options.AllowClientCredentialsFlow();
    options.DisableTokenStorage();
    options.UseSystemNetHttp();
    options.AddRegistration(registration);
});
services.AddIdentityManagementService(registration);
// The using declaration disposes the provider, and the services it built, when the top-level
// program ends.
using var provider = services.BuildServiceProvider();
var users = provider.GetRequiredService<IIdentityManagementService>();

// Results are printed with System.Text.Json, so a null result prints as null.
void Print(string job, object result) => Console.WriteLine($"{job}: {JsonSerializer.Serialize(result)}");

var ada = await users.RegisterUserAsync(new RegisterUserParam { Email = "ada@example.com" });
Print("register", ada);
var bob = await users.RegisterUserAsync(new RegisterUserParam { Email = "bob@example.com" });
Print("register", bob);
Print("find by email", await users.FindUserByEmailAsync("ada@example.com"));
Print("find by id", await users.FindRequiredUserByIdAsync(ada.Id));
Print("patch", await users.PatchUserAsync(ada.Id, new PatchUserParam { Email = "ada@example.org" }));
Print("search example.org", await users.GetUsersAsync(new UserFilter { Email = "example.org" }));
Print("search all", await users.GetUsersAsync());
await users.DeleteUserAsync(bob.Id);
// The non-required lookup is used here. In the tests it returns null for a missing user, where the
// required variant throws HttpRequestException.
Print("delete, then find by id", await users.FindUserByIdAsync(bob.Id));
