/*
 * Runs /ban or /unban from a console line on the account named by tag or id, and warns on anything
 * else. A ban saves the flag, writes an audit entry and, for an online player, sends an
 * authentication failure and removes the session; an unban saves and audits only.
 */
using Telrarix.Laser.Logic.Message.Account.Auth;
using Telrarix.Laser.Server.Database;
using Telrarix.Laser.Server.Database.Models;
using Telrarix.Laser.Server.Networking.Session;

namespace Telrarix.Laser.Server.Handler
{
    /// <summary>
    /// The server console's commands.
    /// </summary>
    public static class CmdHandler
    {
        public static void Execute(string line)
        {
            // Runs of spaces collapse, and a null line counts as empty.
            string[] parts = (line ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
            {
                return;
            }

            switch (parts[0].ToLowerInvariant())
            {
                case "/ban":
                case "/unban":
                    // The name matched case-insensitively above, so /BAN bans as well.
                    bool ban = parts[0].Equals("/ban", StringComparison.OrdinalIgnoreCase);
                    if (parts.Length < 2 || !AdminConsoleTools.TryResolveAccount(parts[1], out Account account, out _, out string tag))
                    {
                        Logger.Warning($"Usage: {parts[0]} <tag|id>; account {(parts.Length < 2 ? "missing" : parts[1] + " not found")}.");
                        return;
                    }

                    // Words after the target join into the reason with single spaces; with none,
                    // the reason is empty.
                    SetBanned(account, ban, string.Join(' ', parts.Skip(2)));
                    Logger.Success($"{account.Avatar.Name} {tag} {(ban ? "banned" : "unbanned")}.");
                    return;
                default:
                    Logger.Warning("Unknown command: " + parts[0]);
                    return;
            }
        }

        private static void SetBanned(Account account, bool banned, string reason)
        {
            account.Avatar.Banned = banned;
            // The save comes before any session work, so the flag persists even if the send below
            // throws.
            Accounts.Save(account);

            if (!banned)
            {
                AuditLogger.BanRemoved(account.AccountId, account.Avatar.Name, "console");
                return;
            }

            AuditLogger.BanApplied(account.AccountId, account.Avatar.Name, reason, "console");
            if (Sessions.IsSessionActive(account.AccountId))
            {
                Sessions.GetSession(account.AccountId)?.GameListener?.SendTCPMessage(new AuthenticationFailedMessage
                {
                    Message = "Аккаунт заблокирован."
                });
                // The session is removed even when no listener carried the message.
                Sessions.Remove(account.AccountId);
            }
        }
    }
}
