using System;
using System.Collections.Generic;
using System.Linq;

namespace MelvoVo.PluginCore.Auth;

/// <summary>A team's plugin-host grant-key flags.</summary>
public static class PluginPermissions
{
    public const string PluginKindWildcard = "*";

    /// <summary>
    /// A key that is missing and a key set to false both count as not granted.
    /// </summary>
    private static bool Has(IReadOnlyDictionary<string, bool> perms, string key) => perms.TryGetValue(key, out var v) && v;

    /// <summary>
    /// Resolve gating for one account. A null permission map reads as denied.
    /// </summary>
    public static ResolvedPluginPermissions Resolve(IReadOnlyDictionary<string, bool> permissions, PermissionSettings settings, IReadOnlyList<string> pluginKinds = null, string pluginKind = null)
    {
        // With no permission map there is nothing to grant, so every capability resolves to
        // denied.
        if (permissions is null) return ResolvedPluginPermissions.Denied;

        // A null pluginKind skips the scope check. A named kind needs a kinds list holding "*" or
        // that exact kind. Matching is case-sensitive, and a null list denies it.
        bool kindAllowed = pluginKind is null || (pluginKinds is not null &&
            (pluginKinds.Contains(PluginKindWildcard) || pluginKinds.Contains(pluginKind)));

        // USE_PLUGINS is blessed — but wildcard-scope enforcement means the resolved bit reads
        // false for a team whose grant key lacks this plugin.
        bool pluginEnabled = Has(permissions, "USE_PLUGINS") && kindAllowed;

        // NUM_RESULTS_LIMIT is a generic key; the plugin owns its consumption.
        bool numLimitEnabled = Has(permissions, "NUM_RESULTS_LIMIT");
        var max = settings?.NumResultsLimitSettings?.Max;
        // A missing, zero or negative Max yields null, meaning no limit, even when the key is on.
        // For example, Max 0 gives null and Max 25 gives 25.
        int? numLimit = numLimitEnabled && max.HasValue && max.Value > 0 ? max.Value : (int?)null;

        // The tool-restriction payload only counts when its key is on; no key means unrestricted.
        bool toolsBlocked = Has(permissions, "BLOCK_TOOLS");
        var restrict = toolsBlocked ? settings?.RestrictNodeDefTagsSettings : null;

        // Blocked ids and tags are copied, so later edits to the settings do not change this
        // result.
        var resolved = new ResolvedPluginPermissions
        {
            Ready = true,
            PluginEnabled = pluginEnabled,
            CanGenerate = Has(permissions, "GENERATE"),
            CanBatch = Has(permissions, "BATCH_GENERATION"),
            CanViewBalance = Has(permissions, "SHOW_TOKEN_BALANCE"),
            NumResultsLimit = numLimit,
            TokenLimit = Has(permissions, "TOKEN_LIMIT") ? settings?.TokenLimitSettings : null,
            TokenCooldown = Has(permissions, "TOKEN_COOLDOWN") ? settings?.TokenCooldownSettings : null,
            BlockedNodeDefIds = restrict?.NodeDefIds is not null ? restrict.NodeDefIds.ToArray() : Array.Empty<string>(),
            BlockedTags = restrict?.ToolTags is not null ? new Dictionary<string, bool>(restrict.ToolTags) : new Dictionary<string, bool>()
        };
        return resolved;
    }

    /// <summary>Resolve for one account.</summary>
    public static ResolvedPluginPermissions Resolve(AccountSnapshot account, string pluginKind = null)
    {
        if (account is null) return ResolvedPluginPermissions.Denied;
        return Resolve(account.Permissions, account.PermissionSettings, account.PluginKinds, pluginKind);
    }

    /// <summary>Find the account selected by the plugin.</summary>
    public static AccountSnapshot FindActiveAccount(IReadOnlyList<AccountSnapshot> accounts, string selectedId)
    {
        if (accounts is null || string.IsNullOrWhiteSpace(selectedId)) return null;
        // Ids match case-insensitively and the first match wins. If nothing matches, the result is
        // null, which Resolve turns into Denied.
        return accounts.FirstOrDefault(a => string.Equals(a.Id, selectedId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Resolve the account selected in the plugin — gating is derived solely from it.</summary>
    public static ResolvedPluginPermissions ResolveActive(IReadOnlyList<AccountSnapshot> accounts, string selectedId, string pluginKind = null)
    {
        return Resolve(FindActiveAccount(accounts, selectedId), pluginKind);
    }
}
