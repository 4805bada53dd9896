using Telrarix.Laser.Logic.Avatar;
using Telrarix.Laser.Logic.Home;

namespace Telrarix.Laser.Server.Database.Models;

public class Account
{
    /// <summary>
    /// Key of the account in the cache and in the table's Id column.
    /// </summary>
    public long AccountId { get; set; }
    public string? PassToken { get; set; }
    public ClientAvatar Avatar { get; set; } = new();
    public ClientHome Home { get; set; } = new();
}
