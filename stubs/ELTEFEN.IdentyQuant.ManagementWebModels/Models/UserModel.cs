/*
 * Stand-in for the identity server's web-model user, as its user endpoints return it.
 */
namespace ELTEFEN.IdentyQuant.ManagementWebModels.Models;

public class UserModel
{
    public string Id { get; set; }
    public string Email { get; set; }
}
