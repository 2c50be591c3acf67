using System;
using System.Collections.Generic;
using System.Linq;
using MelvoVo.PluginCore.Api;

namespace MelvoVo.PluginCore.Auth
{
    /// <summary>
    /// Pure account-switcher selection rules, free of UI, settings and HTTP so hosts and tests can share them.
    /// </summary>
    public static class AccountSelection
    {
        /// <summary>
        /// Restore the last active account id when it survived a fresh /v2/me roster;
        /// otherwise prefer Personal and finally fall back to the first account.
        /// </summary>
        public static string ResolveActiveAccountId(IReadOnlyList<AccountSnapshot> accounts, string? previous)
        {
            // A null roster is treated as empty.
            accounts ??= Array.Empty<AccountSnapshot>();
            if (!string.IsNullOrWhiteSpace(previous)
                && accounts.Any(a => string.Equals(a.Id, previous, StringComparison.OrdinalIgnoreCase)))
            {
                // Returns the caller's own casing, not the roster's.
                return previous!;
            }

            if (accounts.Any(a => string.Equals(a.Id, RdApiConstants.PersonalAccountId, StringComparison.OrdinalIgnoreCase)))
            {
                return RdApiConstants.PersonalAccountId;
            }

            // An empty roster still yields the Personal id, although no account carries it.
            return accounts.Count > 0 ? accounts[0].Id : RdApiConstants.PersonalAccountId;
        }

        /// <summary>
        /// When the OAuth callback joined EXACTLY ONE team, that team is in the host's
        /// /v2/me roster, and the roster contains no other TEAM account (so no multi-team
        /// ambiguity), that team's id is returned so the host switches the signed-in
        /// session onto it immediately instead of leaving it parked on Personal.
        /// </summary>
        public static string? ResolveJoinedTeamEntryAccountId(IReadOnlyList<JoinedTeam>? newlyJoinedTeams, IReadOnlyList<AccountSnapshot>? accounts)
        {
            newlyJoinedTeams ??= Array.Empty<JoinedTeam>();
            accounts ??= Array.Empty<AccountSnapshot>();
            // With zero or several joined teams there is no single team to enter.
            if (newlyJoinedTeams.Count != 1)
            {
                return null;
            }

            var teamId = newlyJoinedTeams[0].TeamId;
            if (string.IsNullOrWhiteSpace(teamId))
            {
                return null;
            }

            // A joined team missing from this roster is ignored.
            if (!accounts.Any(a => string.Equals(a.Id, teamId, StringComparison.OrdinalIgnoreCase)))
            {
                return null;
            }

            // Only other TEAM accounts make the choice ambiguous; Personal and other kinds do not
            // count.
            var hasOtherTeam = accounts.Any(a => string.Equals(a.Kind, "TEAM", StringComparison.OrdinalIgnoreCase)
                                                 && !string.Equals(a.Id, teamId, StringComparison.OrdinalIgnoreCase));
            if (hasOtherTeam)
            {
                return null;
            }

            return teamId;
        }
    }
}
