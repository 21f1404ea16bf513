/*
 * Stand-in for the identity server's web-model user filter: the text that a user search matches
 * in the users' emails.
 */
namespace ELTEFEN.IdentyQuant.ManagementWebModels.Filters;

public class UserFilter
{
    public string Email { get; set; }
}
