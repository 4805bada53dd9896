/*
 * Serves a JSON API for account settings, player profiles and a friends graph, choosing a handler
 * by request path. Handle first rewrites bare names into versioned social paths, then sends social
 * paths to HandleSocial and the rest to the account and inventory cases. Handlers find the caller
 * through SCIDAuthentication.FromRequest, load other accounts by scid through SCIDBase, change
 * their lists and save each account they change. Each response is a JSON object with an ok flag
 * plus either data or an error code. Friend handlers update two accounts together, so one side's
 * outgoing request is matched by the other side's incoming request, and a friendship appears on
 * both.
 */
using Microsoft.AspNetCore.Http;
using Telrarix.Laser.Server.Database.Models;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Telrarix.Laser.Server.SCID;

internal static class SCIDApi
{
    /// <summary>
    /// Matches an opening tag made of c and six to eight hex digits, or a closing &lt;/c&gt;;
    /// ProfileData deletes these from names, so "&lt;cff0000&gt;Bob&lt;/c&gt;" is returned as
    /// "Bob".
    /// </summary>
    private static readonly Regex ColorTagRegex = new("<c[0-9a-fA-F]{6,8}>|</c>", RegexOptions.Singleline);

    public static IResult Handle(HttpRequest request, string path, Dictionary<string, string> body)
    {
        // Normalizing has to come before the prefix check, or a bare name such as "friends.list"
        // would not start with "social/" and would fall through to the default Ok().
        path = NormalizeSocialPath(path);

        if (path.StartsWith("social/", StringComparison.Ordinal))
            return HandleSocial(request, path, body);

        // The inventory and notification paths send back success and do nothing else, items.list
        // always returns an empty array, and an unknown path also succeeds rather than failing.
        return path switch
        {
            "account/info.get" => AccountInfo(request, body),
            "account/settings.get" => SettingsGet(request, body),
            "account/settings.set" => SettingsSet(request, body),
            "account/settings.setConsent" => SettingsSetConsent(request, body),
            "inventory/v1/items.list" => Ok(new { items = new object[0] }),
            "inventory/v1/items.claim" or
            "inventory/v1/items.claimComplete" or
            "inventory/v1/items.donate" or
            "inventory/v1/items.accept" or
            "inventory/v1/items.reject" or
            "event/v1/notification.ack"
                => Ok(),
            _ => Ok()
        };
    }

    private static string NormalizeSocialPath(string path)
    {
        // friends.list, friends.createRequest and friends.cancelRequest map to v2 and the other
        // names map to v1; a path that is not listed is returned unchanged, so paths that already
        // have their version prefix reach HandleSocial as they are.
        return path switch
        {
            "profile.get" => "social/v1/profile.get",
            "profile.set" => "social/v1/profile.set",
            "profile.info" => "social/v1/profile.info",
            "profile.validate" => "social/v1/profile.validate",
            "friends.list" => "social/v2/friends.list",
            "friends.unblock" => "social/v1/friends.unblock",
            "friends.remove" => "social/v1/friends.remove",
            "friends.block" => "social/v1/friends.block",
            "friends.rejectRequest" => "social/v1/friends.rejectRequest",
            "friends.acceptRequest" => "social/v1/friends.acceptRequest",
            "friends.createRequest" => "social/v2/friends.createRequest",
            "friends.cancelRequest" => "social/v2/friends.cancelRequest",
            "profiles.list" => "social/v1/profiles.list",
            "profile.report" => "social/v1/profile.report",
            "ingame.invitetoplay" => "social/v1/ingame.invitetoplay",
            _ => path
        };
    }

    private static IResult AccountInfo(HttpRequest request, Dictionary<string, string> body)
    {
        // A request that does not resolve to an account still gets ok here, with an empty
        // connectedAccountsIds, while the settings handlers fail with invalid_token in that case.
        SCIDAccount? account = GetCurrentAccount(request, body);
        return Ok(new
        {
            eligibleAccountsIds = new[] { new { publisher = "laser", securityLevel = "prod" } },
            connectedAccountsIds = account?.GameAccountId > 0 ? new[] { new { publisher = "laser", securityLevel = "prod" } } : new object[0]
        });
    }

    private static IResult SettingsGet(HttpRequest request, Dictionary<string, string> body)
    {
        SCIDAccount? account = GetCurrentAccount(request, body);
        if (account == null) return Fail("invalid_token");

        return Ok(SettingsData(account));
    }

    private static IResult SettingsSet(HttpRequest request, Dictionary<string, string> body)
    {
        SCIDAccount? account = GetCurrentAccount(request, body);
        if (account == null) return Fail("invalid_token");

        // The flag changes only when the key is sent; without it the stored value stays the same,
        // but the account is still saved and returned.
        if (body.ContainsKey("accept_marketing"))
            account.EmailMarketingPermission = GetBoolean(body, "accept_marketing");

        SCIDBase.Save(account);
        return Ok(SettingsData(account));
    }

    private static IResult SettingsSetConsent(HttpRequest request, Dictionary<string, string> body)
    {
        SCIDAccount? account = GetCurrentAccount(request, body);
        if (account == null) return Fail("invalid_token");

        // The scope is trimmed before it is used as a key, so " news " and "news" refer to the
        // same entry; a missing or blank scope fails.
        string? scope = Get(body, "marketing_scope")?.Trim();
        if (string.IsNullOrEmpty(scope)) return Fail("invalid_scope");
        // Presence is checked separately because GetBoolean returns false for a missing key, which
        // would look the same as an explicit refusal.
        if (!body.ContainsKey("marketing_scope_consent")) return Fail("invalid_consent");

        bool consent = GetBoolean(body, "marketing_scope_consent");
        // The dictionary is created on first use, and setting a scope again replaces its earlier
        // consent value.
        account.MarketingConsents ??= new Dictionary<string, bool>();
        account.MarketingConsents[scope] = consent;
        SCIDBase.Save(account);

        return Ok(new { scope, marketingScope = scope, consent });
    }

    private static object SettingsData(SCIDAccount account)
    {
        // Creating the dictionary keeps Select from failing on an account that has no consents
        // yet; the change is made in memory only and this method does not save it.
        account.MarketingConsents ??= new Dictionary<string, bool>();

        return new
        {
            accept_marketing = account.EmailMarketingPermission,
            scopes = account.MarketingConsents
                .Select(x => new { scope = x.Key, marketingScope = x.Key, consent = x.Value })
                .ToArray()
        };
    }

    private static SCIDAccount? GetCurrentAccount(HttpRequest request, Dictionary<string, string> body)
    {
        return SCIDAuthentication.FromRequest(request, body);
    }

    /// <summary>
    /// Returns true for "true" in any letter case, "1" or "yes" in any case; every other value,
    /// including a missing key, "0", "no" and "on", gives false.
    /// </summary>
    private static bool GetBoolean(Dictionary<string, string> body, string key)
    {
        string? value = Get(body, key);
        if (bool.TryParse(value, out bool result)) return result;
        return value == "1" || string.Equals(value, "yes", StringComparison.OrdinalIgnoreCase);
    }

    private static string? Get(Dictionary<string, string> body, string key)
    {
        return body.TryGetValue(key, out var v) ? v : null;
    }

    /// <summary>
    /// These three helpers build every response envelope: ok true with no data, ok true with a data
    /// member, or ok false with an error string.
    /// </summary>
    private static IResult Ok() => Results.Json(new { ok = true });
    private static IResult Ok(object data) => Results.Json(new { ok = true, data });
    private static IResult Fail(string error) => Results.Json(new { ok = false, error });

    private static IResult HandleSocial(HttpRequest request, string path, Dictionary<string, string> body)
    {
        // profile.validate, profile.report and ingame.invitetoplay only acknowledge the request
        // and store nothing.
        return path switch
        {
            "social/v1/profile.get" => ProfileGet(request, body),
            "social/v1/profile.set" => ProfileSet(request, body),
            "social/v1/profile.info" => ProfileInfo(request, body),
            "social/v1/profile.validate" => Ok(),
            "social/v2/friends.list" => FriendsList(request, body),
            "social/v1/friends.unblock" => FriendUnblock(request, body),
            "social/v1/friends.remove" => FriendRemove(request, body),
            "social/v1/friends.block" => FriendBlock(request, body),
            "social/v1/friends.rejectRequest" => FriendReject(request, body),
            "social/v1/friends.acceptRequest" => FriendAccept(request, body),
            "social/v2/friends.createRequest" => FriendCreateRequest(request, body),
            "social/v2/friends.cancelRequest" => FriendCancelRequest(request, body),
            "social/v1/profiles.list" => ProfilesList(request, body),
            "social/v1/profile.report" => Ok(),
            "social/v1/ingame.invitetoplay" => Ok(),
            _ => Ok()
        };
    }

    private static IResult ProfileGet(HttpRequest request, Dictionary<string, string> body)
    {
        // The keys are tried in order, so scid wins over profileId, and profileId wins over
        // profile_id.
        string? scid = Get(body, "scid") ?? Get(body, "profileId") ?? Get(body, "profile_id");
        // With no id, the caller's own profile is found from the token; with an id, the account is
        // loaded by scid and the token is not used.
        SCIDAccount? account = string.IsNullOrEmpty(scid)
            ? SCIDAuthentication.FromRequest(request, body)
            : SCIDBase.LoadByScid(scid);

        if (account != null)
            return Ok(ProfileData(account));

        // An unknown scid, or a caller with no token and no id, gets a Guest profile under the
        // requested scid or the literal fallback scid; ProfileData's default of connected true
        // applies here.
        return Ok(ProfileData(scid ?? "mock_scid", "Guest", null));
    }

    private static IResult ProfileInfo(HttpRequest request, Dictionary<string, string> body)
    {
        SCIDAccount? account = SCIDAuthentication.FromRequest(request, body);
        return account == null ? Fail("invalid_token") : Ok(ProfileData(account));
    }

    private static IResult ProfileSet(HttpRequest request, Dictionary<string, string> body)
    {
        SCIDAccount? account = SCIDAuthentication.FromRequest(request, body);
        if (account == null) return Fail("invalid_token");

        // The avatar value is stored exactly as sent, including an empty string, whenever the key
        // is present.
        if (body.TryGetValue("avatarImage", out string? avatarImage))
            account.AvatarImage = avatarImage;

        // A value that TryParseBoolean cannot read is ignored, so the stored setting stays as it
        // was.
        if (body.TryGetValue("blockIncomingFriendRequests", out string? blockIncomingFriendRequests) &&
            TryParseBoolean(blockIncomingFriendRequests, out bool blockFriendRequests))
        {
            account.BlockIncomingFriendRequests = blockFriendRequests;
        }

        // For a linked account, the game avatar's name is copied into ProfileName; if the game
        // account or its avatar does not load, ProfileName becomes null.
        if (account.GameAccountId > 0)
        {
            Account? gameAccount = Database.Accounts.Load(account.GameAccountId);
            account.ProfileName = gameAccount?.Avatar?.Name;
        }

        SCIDBase.Save(account);
        return Ok(ProfileData(account));
    }

    private static object ProfileData(SCIDAccount account)
    {
        // Linked accounts read the name from the game database on every call, so it follows
        // renames; unlinked accounts use the stored ProfileName.
        string? playerName = account.GameAccountId > 0
            ? Database.Accounts.Load(account.GameAccountId)?.Avatar?.Name
            : account.ProfileName;

        return ProfileData(
            account.Scid,
            ColorTagRegex.Replace(playerName ?? "Player", string.Empty),
            account.AvatarImage,
            account.BlockIncomingFriendRequests,
            connected: account.GameAccountId > 0
        );
    }

    /// <summary>
    /// The last-modified stamps are fixed constants; accountData and connectedAccountsIds are
    /// filled only when connected is true.
    /// </summary>
    private static object ProfileData(string scid, string name, string? avatarImage, bool blockIncomingFriendRequests = false, bool connected = true)
    {
        return new
        {
            scid,
            name = new { nameVerified = name, lastModifiedAt = 9999999999999L },
            avatarImage = new { avatarVerified = avatarImage, lastModifiedAt = 9999999999999L },
            description = new { descriptionVerified = (string?)null, lastModifiedAt = 9999999999999L },
            handle = (string?)null,
            profileUrl = "https://telrarix.com/",
            friend = false,
            blockIncomingFriendRequests,
            eligibleAccountsIds = new[] { new { publisher = "laser", securityLevel = "prod" } },
            connectedAccountsIds = connected ? new[] { new { publisher = "laser", securityLevel = "prod" } } : new object[0],
            accountData = connected ? new { publisher = "laser", externalUserName = name, linkedGameProfiles = new[] { new { gameProfileId = "laser", level = 1, experience = 1 } }, recognisedEmail = "" } : null,
            socialDataVersion = 1
        };
    }

    private static IResult ProfilesList(HttpRequest request, Dictionary<string, string> body)
    {
        // Key order is scids, then profileIds, then profiles; the first key that is present wins
        // even when its value is blank.
        string? raw = Get(body, "scids") ?? Get(body, "profileIds") ?? Get(body, "profiles");
        List<object> profiles = [];

        if (!string.IsNullOrWhiteSpace(raw))
        {
            IEnumerable<string?> ids;
            try
            {
                // Text that starts with "[" is read as a JSON string array; any other text is
                // split on commas, so "a, b,,a" becomes a, b, a, and Distinct then reduces it to
                // a, b.
                ids = raw.TrimStart().StartsWith("[")
                    ? JsonSerializer.Deserialize<string[]>(raw) ?? []
                    : raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            }
            catch (JsonException)
            {
                // Malformed JSON yields an empty profile list instead of an error response.
                ids = [];
            }

            foreach (string? id in ids.Distinct(StringComparer.Ordinal))
            {
                SCIDAccount? account = SCIDBase.LoadByScid(id!);
                // Scids whose accounts do not load are skipped without any error.
                if (account != null) profiles.Add(ProfileData(account));
            }
        }

        return Ok(new { profiles = profiles.ToArray() });
    }

    private static IResult FriendsList(HttpRequest request, Dictionary<string, string> body)
    {
        SCIDAccount? account = SCIDAuthentication.FromRequest(request, body);
        if (account == null) return Fail("invalid_token");
        EnsureCollections(account);

        // Each scid list is turned into full profile objects; entries whose accounts no longer
        // load are left out.
        return Ok(new
        {
            friends = ProfilesFor(account.Friends),
            incomingFriendRequests = ProfilesFor(account.IncomingRequests),
            outgoingFriendRequests = ProfilesFor(account.OutgoingRequests),
            blocked = ProfilesFor(account.Blocked)
        });
    }

    private static IResult FriendCreateRequest(HttpRequest request, Dictionary<string, string> body)
    {
        SCIDAccount? owner = SCIDAuthentication.FromRequest(request, body);
        // The target is loaded before the caller is checked, so its lookup runs even when
        // authentication fails.
        SCIDAccount? target = LoadTarget(body);
        if (owner == null) return Fail("invalid_token");
        // A request to oneself is reported as profile_not_found.
        if (target == null || target.Scid == owner.Scid) return Fail("profile_not_found");
        EnsureCollections(owner);
        EnsureCollections(target);

        // A block in either direction stops the request.
        if (owner.Blocked.Contains(target.Scid, StringComparer.Ordinal) ||
            target.Blocked.Contains(owner.Scid, StringComparer.Ordinal))
        {
            return Fail("blocked");
        }

        if (target.BlockIncomingFriendRequests)
            return Fail("friend_requests_blocked");

        // Already being friends counts as success and changes nothing.
        if (owner.Friends.Contains(target.Scid, StringComparer.Ordinal))
            return Ok();

        // The Contains checks stop repeated requests from adding duplicate entries; a request
        // going the other way does not turn into a friendship here, only FriendAccept does that.
        if (!target.IncomingRequests.Contains(owner.Scid, StringComparer.Ordinal))
            target.IncomingRequests.Add(owner.Scid);
        if (!owner.OutgoingRequests.Contains(target.Scid, StringComparer.Ordinal))
            owner.OutgoingRequests.Add(target.Scid);

        SCIDBase.Save(owner);
        SCIDBase.Save(target);
        return Ok();
    }

    private static IResult FriendCancelRequest(HttpRequest request, Dictionary<string, string> body)
    {
        SCIDAccount? owner = SCIDAuthentication.FromRequest(request, body);
        SCIDAccount? target = LoadTarget(body);
        if (owner == null) return Fail("invalid_token");
        if (target == null) return Fail("profile_not_found");
        EnsureCollections(owner);
        EnsureCollections(target);

        // Both halves of the request are removed whether or not it existed, and both accounts are
        // saved either way.
        owner.OutgoingRequests.RemoveAll(x => string.Equals(x, target.Scid, StringComparison.Ordinal));
        target.IncomingRequests.RemoveAll(x => string.Equals(x, owner.Scid, StringComparison.Ordinal));
        SCIDBase.Save(owner);
        SCIDBase.Save(target);
        return Ok();
    }

    private static IResult FriendAccept(HttpRequest request, Dictionary<string, string> body)
    {
        SCIDAccount? owner = SCIDAuthentication.FromRequest(request, body);
        SCIDAccount? target = LoadTarget(body);
        if (owner == null) return Fail("invalid_token");
        if (target == null) return Fail("profile_not_found");
        EnsureCollections(owner);
        EnsureCollections(target);

        // Only a pending request that came from the target can be accepted; the caller cannot
        // accept its own outgoing request.
        if (!owner.IncomingRequests.Contains(target.Scid, StringComparer.Ordinal))
            return Fail("request_not_found");

        // The request is removed from both accounts before the friendship is added to both, each
        // add guarded against duplicates.
        owner.IncomingRequests.RemoveAll(x => string.Equals(x, target.Scid, StringComparison.Ordinal));
        target.OutgoingRequests.RemoveAll(x => string.Equals(x, owner.Scid, StringComparison.Ordinal));
        if (!owner.Friends.Contains(target.Scid, StringComparer.Ordinal)) owner.Friends.Add(target.Scid);
        if (!target.Friends.Contains(owner.Scid, StringComparer.Ordinal)) target.Friends.Add(owner.Scid);
        SCIDBase.Save(owner);
        SCIDBase.Save(target);
        return Ok();
    }

    private static IResult FriendReject(HttpRequest request, Dictionary<string, string> body)
    {
        SCIDAccount? owner = SCIDAuthentication.FromRequest(request, body);
        SCIDAccount? target = LoadTarget(body);
        if (owner == null) return Fail("invalid_token");
        if (target == null) return Fail("profile_not_found");
        EnsureCollections(owner);
        EnsureCollections(target);

        // Declining is idempotent: removing a request that does not exist still succeeds and
        // saves.
        owner.IncomingRequests.RemoveAll(x => string.Equals(x, target.Scid, StringComparison.Ordinal));
        target.OutgoingRequests.RemoveAll(x => string.Equals(x, owner.Scid, StringComparison.Ordinal));
        SCIDBase.Save(owner);
        SCIDBase.Save(target);
        return Ok();
    }

    private static IResult FriendRemove(HttpRequest request, Dictionary<string, string> body)
    {
        SCIDAccount? owner = SCIDAuthentication.FromRequest(request, body);
        SCIDAccount? target = LoadTarget(body);
        if (owner == null) return Fail("invalid_token");
        if (target == null) return Fail("profile_not_found");
        EnsureCollections(owner);
        EnsureCollections(target);

        // The friendship is removed from both sides, so neither list keeps a one-sided entry.
        owner.Friends.RemoveAll(x => string.Equals(x, target.Scid, StringComparison.Ordinal));
        target.Friends.RemoveAll(x => string.Equals(x, owner.Scid, StringComparison.Ordinal));
        SCIDBase.Save(owner);
        SCIDBase.Save(target);
        return Ok();
    }

    private static IResult FriendBlock(HttpRequest request, Dictionary<string, string> body)
    {
        SCIDAccount? owner = SCIDAuthentication.FromRequest(request, body);
        SCIDAccount? target = LoadTarget(body);
        if (owner == null) return Fail("invalid_token");
        if (target == null) return Fail("profile_not_found");
        EnsureCollections(owner);
        EnsureCollections(target);

        // Blocking ends the friendship and any pending request in both directions, but only the
        // caller's Blocked list gains the target; the target's Blocked list is unchanged.
        owner.Friends.RemoveAll(x => string.Equals(x, target.Scid, StringComparison.Ordinal));
        target.Friends.RemoveAll(x => string.Equals(x, owner.Scid, StringComparison.Ordinal));
        owner.IncomingRequests.RemoveAll(x => string.Equals(x, target.Scid, StringComparison.Ordinal));
        owner.OutgoingRequests.RemoveAll(x => string.Equals(x, target.Scid, StringComparison.Ordinal));
        target.IncomingRequests.RemoveAll(x => string.Equals(x, owner.Scid, StringComparison.Ordinal));
        target.OutgoingRequests.RemoveAll(x => string.Equals(x, owner.Scid, StringComparison.Ordinal));
        if (!owner.Blocked.Contains(target.Scid, StringComparer.Ordinal)) owner.Blocked.Add(target.Scid);
        SCIDBase.Save(owner);
        SCIDBase.Save(target);
        return Ok();
    }

    private static IResult FriendUnblock(HttpRequest request, Dictionary<string, string> body)
    {
        SCIDAccount? owner = SCIDAuthentication.FromRequest(request, body);
        SCIDAccount? target = LoadTarget(body);
        if (owner == null) return Fail("invalid_token");
        if (target == null) return Fail("profile_not_found");
        // Only the caller's Blocked list changes and only the caller is saved, so the target's
        // collections are neither created nor written.
        EnsureCollections(owner);

        owner.Blocked.RemoveAll(x => string.Equals(x, target.Scid, StringComparison.Ordinal));
        SCIDBase.Save(owner);
        return Ok();
    }

    private static SCIDAccount? LoadTarget(Dictionary<string, string> body)
    {
        // The keys are tried in order scid, profileId, friendScid, targetScid; a present but blank
        // value gives null without trying the later keys, and a value is trimmed before lookup.
        string? scid = Get(body, "scid") ?? Get(body, "profileId") ?? Get(body, "friendScid") ?? Get(body, "targetScid");
        return string.IsNullOrWhiteSpace(scid) ? null : SCIDBase.LoadByScid(scid.Trim());
    }

    private static object[] ProfilesFor(IEnumerable<string>? scids)
    {
        // A null list yields an empty array, and scids that do not load are dropped.
        return scids?
            .Select(SCIDBase.LoadByScid)
            .Where(x => x != null)
            .Select(account => (object)ProfileData(account!))
            .ToArray() ?? [];
    }

    /// <summary>
    /// Stored accounts may have null lists; this has to run before any Contains, Add or RemoveAll
    /// call on them, and it changes them in memory only.
    /// </summary>
    private static void EnsureCollections(SCIDAccount account)
    {
        account.Friends ??= [];
        account.IncomingRequests ??= [];
        account.OutgoingRequests ??= [];
        account.Blocked ??= [];
    }

    /// <summary>
    /// Unlike GetBoolean, this also accepts "0" and "no" as false and returns false for any other
    /// value, so ProfileSet can leave the setting unchanged instead of clearing it.
    /// </summary>
    private static bool TryParseBoolean(string value, out bool result)
    {
        if (bool.TryParse(value, out result)) return true;

        if (value == "1" || string.Equals(value, "yes", StringComparison.OrdinalIgnoreCase))
        {
            result = true;
            return true;
        }

        if (value == "0" || string.Equals(value, "no", StringComparison.OrdinalIgnoreCase))
        {
            result = false;
            return true;
        }

        result = false;
        return false;
    }
}
