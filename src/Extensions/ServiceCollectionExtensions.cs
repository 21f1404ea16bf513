/*
 * Registers the management client with dependency injection. It stores the given OpenIddict
 * registration as IdentyQuantManagementOptions and adds IdentityManagementService as a typed
 * HttpClient for IIdentityManagementService.
 */
using ELTEFEN.IdentyQuant.ManagementSdk.Interfaces;
using ELTEFEN.IdentyQuant.ManagementSdk.Models;
using ELTEFEN.IdentyQuant.ManagementSdk.Services;
using Microsoft.Extensions.DependencyInjection;
using OpenIddict.Client;

namespace ELTEFEN.IdentyQuant.ManagementSdk.Extensions;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddIdentityManagementService(this IServiceCollection services, OpenIddictClientRegistration registration)
    {
        services.Configure<IdentyQuantManagementOptions>(options => options.Registration = registration);
        // The issuer also serves as the API base address, so the service's relative request paths
        // go to the identity server.
        services.AddHttpClient<IIdentityManagementService, IdentityManagementService>(http => http.BaseAddress = registration.Issuer);

        return services;
    }
}
