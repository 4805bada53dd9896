/*
 * Holds one SCID account record: its sign-in identity, the generated scid and tokens, an optional
 * link to a game account, profile and marketing settings, and string lists for friends, pending
 * requests and blocks. Each collection starts empty rather than null.
 */
namespace Telrarix.Laser.Server.Database.Models;

public class SCIDAccount
{
    public long AccountId { get; set; }
    public string? Identity { get; set; }
    public string? Scid { get; set; }
    public string? BindToken { get; set; }
    public string? ScidToken { get; set; }
    public long GameAccountId { get; set; }
    public string? GamePassToken { get; set; }
    public bool EmailMarketingPermission { get; set; }
    public string? ProfileName { get; set; }
    public string? AvatarImage { get; set; }
    public bool BlockIncomingFriendRequests { get; set; }
    public Dictionary<string, bool> MarketingConsents { get; set; } = new();
    public List<string> Friends { get; set; } = new();
    public List<string> IncomingRequests { get; set; } = new();
    public List<string> OutgoingRequests { get; set; } = new();
    public List<string> Blocked { get; set; } = new();
}
