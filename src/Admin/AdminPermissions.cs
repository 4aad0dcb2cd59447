/*
 * Defines the permission name strings used by the admin UI and a case-insensitive check of whether
 * a list of granted permissions contains one of them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalmeLin.APP.Admin
{
    public static class AdminPermissions
    {
        public const string UsersView    = "users.view";
        public const string UsersBan     = "users.ban";
        public const string StatsView    = "stats.view";
        public const string GamesManage  = "games.manage";
        public const string NotifySend   = "notify.send";
        public const string AdminsManage = "admins.manage";
        public const string LogsView     = "logs.view";
        public const string ReviewsManage = "reviews.manage";

        /// <summary>
        /// Returns false for a null or empty list or a blank permission; otherwise it matches
        /// ignoring case, so "Users.View" in the list satisfies UsersView.
        /// </summary>
        public static bool Has(IReadOnlyList<string>? permissions, string permission)
        {
            if (permissions == null || permissions.Count == 0) return false;
            if (string.IsNullOrWhiteSpace(permission)) return false;

            return permissions.Any(p =>
                p.Equals(permission, StringComparison.OrdinalIgnoreCase));
        }
    }
}
