/*
 * Holds the OpenIddict client registration used to request management tokens.
 */
using OpenIddict.Client;

namespace ELTEFEN.IdentyQuant.ManagementSdk.Models;

public class IdentyQuantManagementOptions
{
    public OpenIddictClientRegistration Registration { get; set; } = new();
}
