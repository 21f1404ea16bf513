/*
 * Stand-in for the identity server's web-model body of a user patch: the email to set.
 */
namespace ELTEFEN.IdentyQuant.ManagementWebModels.Params;

public class PatchUserParam
{
    public string Email { get; set; }
}
