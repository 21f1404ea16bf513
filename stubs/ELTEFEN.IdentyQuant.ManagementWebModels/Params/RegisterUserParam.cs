/*
 * Stand-in for the identity server's web-model body of a user registration.
 */
namespace ELTEFEN.IdentyQuant.ManagementWebModels.Params;

public class RegisterUserParam
{
    public string Email { get; set; }
}
