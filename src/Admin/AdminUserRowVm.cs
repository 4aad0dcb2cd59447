/*
 * Builds one display row for an admin user list from an AdminUserInfo model. FromModel copies the
 * raw fields, then derives the brushes and text the view binds to: the role picks a color pair,
 * the active flag picks status color and text, dates are formatted in local time, the warning
 * count picks one of three color tiers, and the mute flag sets badge visibility.
 */
using System;
using GalmeLin.APP.Models;
using System.Windows;
using System.Windows.Media;

namespace GalmeLin.APP.Admin
{
    public sealed class AdminUserRowVm
    {
        public long Id { get; set; }
        public long PublicUserId { get; set; }
        public string Username { get; set; } = string.Empty;
        /// <summary>
        /// The defaults here hold only for rows built directly; FromModel overwrites every raw and
        /// derived property from the model.
        /// </summary>
        public string Role { get; set; } = "Player";
        public Brush RoleColorBg { get; set; } = new SolidColorBrush(Color.FromRgb(100, 116, 139));
        public Brush RoleColorFg { get; set; } = new SolidColorBrush(Color.FromRgb(241, 245, 249));
        public bool IsActive { get; set; }
        public Brush StatusColor { get; set; } = new SolidColorBrush(Color.FromRgb(16, 185, 129));
        public string StatusText { get; set; } = "فعال";
        public string CreatedAtDisplay { get; set; } = string.Empty;
        public DateTime CreatedAt { get; set; }
        public string PasswordChangedAtDisplay { get; set; } = "—";
        public DateTime? PasswordChangedAt { get; set; }
        public Brush WarnColorBg { get; set; } = new SolidColorBrush(Color.FromRgb(30, 41, 59));
        public Brush WarnColorFg { get; set; } = new SolidColorBrush(Color.FromRgb(100, 116, 139));
        /// <summary>
        /// Display strings and brushes are computed once in FromModel and have no change
        /// notification, so setting WarnCount, IsActive or Role later leaves their display
        /// counterparts and colors unchanged.
        /// </summary>
        public string WarnCountDisplay { get; set; } = "0";
        public int WarnCount { get; set; }
        public bool IsMuted { get; set; }
        public string? MutedUntil { get; set; }
        public Visibility MuteBadgeVisibility { get; set; } = Visibility.Collapsed;
        public int KickCount { get; set; }

        public static AdminUserRowVm FromModel(AdminUserInfo u)
        {
            var vm = new AdminUserRowVm
            {
                Id = u.Id,
                PublicUserId = u.PublicUserId,
                Username = u.Username,
                Role = u.Role,
                IsActive = u.IsActive,
                CreatedAt = u.CreatedAt,
                PasswordChangedAt = u.PasswordChangedAt,
                WarnCount = u.WarnCount,
                IsMuted = u.IsMuted,
                MutedUntil = u.MutedUntil,
                KickCount = u.KickCount,
            };

            // Matching is exact and case-sensitive, so a value such as "admin", an unknown role or
            // a null role all take the default color pair.
            switch (u.Role)
            {
                case "SuperAdmin":
                    vm.RoleColorBg = new SolidColorBrush(Color.FromRgb(42, 27, 77));
                    vm.RoleColorFg = new SolidColorBrush(Color.FromRgb(196, 181, 253));
                    break;
                case "Admin":
                    vm.RoleColorBg = new SolidColorBrush(Color.FromRgb(42, 20, 5));
                    vm.RoleColorFg = new SolidColorBrush(Color.FromRgb(253, 186, 116));
                    break;
                case "Moderator":
                    vm.RoleColorBg = new SolidColorBrush(Color.FromRgb(15, 41, 71));
                    vm.RoleColorFg = new SolidColorBrush(Color.FromRgb(147, 197, 253));
                    break;
                default:
                    vm.RoleColorBg = new SolidColorBrush(Color.FromRgb(30, 41, 59));
                    vm.RoleColorFg = new SolidColorBrush(Color.FromRgb(203, 213, 225));
                    break;
            }

            // The status text shown comes only from these two fixed strings, chosen by IsActive
            // alone.
            if (u.IsActive)
            {
                vm.StatusColor = new SolidColorBrush(Color.FromRgb(16, 185, 129));
                vm.StatusText = "فعال";
            }
            else
            {
                vm.StatusColor = new SolidColorBrush(Color.FromRgb(239, 68, 68));
                vm.StatusText = "بن";
            }

            // ToLocalTime treats a DateTime of unspecified kind as UTC, and "/" in the format is
            // the current culture's date separator; if conversion or formatting throws, the cell
            // shows a dash instead.
            try { vm.CreatedAtDisplay = u.CreatedAt.ToLocalTime().ToString("yyyy/MM/dd"); }
            catch { vm.CreatedAtDisplay = "—"; }

            try
            {
                // A null timestamp shows a dash, and a set one also shows 24-hour time, so a
                // change at 14:05 local time ends in "14:05".
                vm.PasswordChangedAtDisplay = u.PasswordChangedAt.HasValue
                    ? u.PasswordChangedAt.Value.ToLocalTime().ToString("yyyy/MM/dd HH:mm")
                    : "—";
            }
            catch { vm.PasswordChangedAtDisplay = "—"; }

            vm.WarnCountDisplay = u.WarnCount.ToString();
            // Tiers: 0 gets the neutral pair, 1 or 2 the second pair, 3 or more the third; a
            // negative count also lands in the second branch because it is below 3.
            if (u.WarnCount == 0)
            {
                vm.WarnColorBg = new SolidColorBrush(Color.FromRgb(30, 41, 59));
                vm.WarnColorFg = new SolidColorBrush(Color.FromRgb(100, 116, 139));
            }
            else if (u.WarnCount < 3)
            {
                vm.WarnColorBg = new SolidColorBrush(Color.FromRgb(42, 29, 5));
                vm.WarnColorFg = new SolidColorBrush(Color.FromRgb(251, 191, 36));
            }
            else
            {
                vm.WarnColorBg = new SolidColorBrush(Color.FromRgb(63, 29, 38));
                vm.WarnColorFg = new SolidColorBrush(Color.FromRgb(252, 165, 165));
            }

            // MutedUntil is copied but never read here, so the badge shows whenever IsMuted is
            // true, whatever that value holds.
            vm.MuteBadgeVisibility = u.IsMuted ? Visibility.Visible : Visibility.Collapsed;
            return vm;
        }
    }
}
