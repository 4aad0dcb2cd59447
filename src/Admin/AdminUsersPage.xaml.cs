/*
 * Loads a page of users from an admin API client into a list and runs per-user moderation actions
 * chosen from a row context menu. LoadAsync is the one loader: it reads the search box and the
 * role filter, calls GetUsersAsync with a fixed page size and an offset, and replaces the bound
 * rows in place. Refresh, debounced typing and a role change each reset the offset and then call
 * it. Each menu action checks a permission on PermissionManager, asks for confirmation through a
 * message box or ModerationDialog, calls the client, and usually reloads on success. The shared
 * _isLoading flag keeps loads from overlapping.
 */
using GalmeLin.APP.Models;
using GalmeLin.APP.Services;
using Microsoft.Win32;
using System;
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace GalmeLin.APP.Admin;
public partial class AdminUsersPage : UserControl
{
    /// <summary>
    /// Set only by the two-argument constructor; with the parameterless constructor alone it stays
    /// null, and the loader and the menu actions return early on that check.
    /// </summary>
    private readonly AdminApiClient _client;
    /// <summary>
    /// Holds the pending debounce delay for the latest keystroke, so each new keystroke can cancel
    /// the wait started by the one before it.
    /// </summary>
    private CancellationTokenSource? _searchCts;
    /// <summary>
    /// Guards LoadAsync against reentry: a call made while a load is in flight is dropped, not
    /// queued. A filter change during a load therefore leaves the earlier results on screen.
    /// </summary>
    private bool _isLoading;
    /// <summary>
    /// At most 100 users are requested per load; every caller shown sets _offset to 0 before
    /// loading, so requests start at the first row.
    /// </summary>
    private const int PageSize = 100;
    private int _offset;

    /// <summary>
    /// Bound once as UsersList.ItemsSource in the constructor, so loads clear and refill this same
    /// instance; assigning a new collection here would not reach the list.
    /// </summary>
    private readonly ObservableCollection<AdminUserRowVm> _rows = new();
    /// <summary>
    /// Never null, because the constructor substitutes an empty array for a null argument.
    /// </summary>
    private System.Collections.Generic.IReadOnlyList<string> _permissions = System.Array.Empty<string>();
    public AdminUsersPage()
    {
        InitializeComponent();
        // UsersList exists only after InitializeComponent, so the binding has to follow that call.
        UsersList.ItemsSource = _rows;
    }

    /// <summary>
    /// Chains to the parameterless constructor so the XAML and the list binding are set up before
    /// the client and permissions are stored.
    /// </summary>
    public AdminUsersPage(AdminApiClient client, System.Collections.Generic.IReadOnlyList<string> permissions) : this()
    {
        _client = client;
        _permissions = permissions ?? System.Array.Empty<string>();
    }

    /// <summary>
    /// Fetches one page using the current search text and role filter, then replaces the rows and
    /// the status text. Refresh stays disabled for the duration, and the finally block always
    /// re-enables it.
    /// </summary>
    public async Task LoadAsync()
    {
        if (_client == null || _isLoading) return;
        try
        {
            _isLoading = true;
            RefreshButton.IsEnabled = false;
            StatusText.Text = "در حال بارگذاری...";

            // Blank or whitespace-only search text is sent as null; other text is trimmed, so "
            // ali " is sent as "ali".
            string? search = string.IsNullOrWhiteSpace(SearchBox.Text) ? null : SearchBox.Text.Trim();
            // The role comes from the Tag of the selected ComboBoxItem. No selection, or an item
            // whose Tag is missing or blank, gives null, meaning no role filter.
            string? role = (RoleFilterCombo.SelectedItem as ComboBoxItem)?.Tag as string;
            if (string.IsNullOrWhiteSpace(role)) role = null;

            var result = await _client.GetUsersAsync(search, role, PageSize, _offset);
            // On an API failure the old rows are cleared, so stale users don't sit next to the
            // error text, and the empty-state text is shown.
            if (!result.IsSuccess)
            {
                AppLogger.Warning($"AdminUsersPage load failed: {result.Error}", "ADMIN");
                StatusText.Text = result.Error!;
                _rows.Clear();
                EmptyText.Visibility = Visibility.Visible;
                return;
            }

            // Clearing only after a successful fetch keeps the previous rows visible during the
            // await.
            _rows.Clear();
            foreach (var u in result.Data!.Users)
                _rows.Add(AdminUserRowVm.FromModel(u));

            EmptyText.Visibility = _rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // Shows the returned count against the server total, for example 100 of 340 when there
            // are more users than one page holds.
            StatusText.Text = $"{result.Data.Count} از {result.Data.Total} کاربر";
        }
        catch (Exception ex)
        {
            // Unlike the failure branch above, an exception leaves the existing rows untouched and
            // only changes the status text.
            AppLogger.Error("AdminUsersPage.LoadAsync failed.", "ADMIN", ex);
            StatusText.Text = "خطای غیرمنتظره در بارگذاری.";
        }
        finally
        {
            _isLoading = false;
            RefreshButton.IsEnabled = true;
        }
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        // A manual refresh always restarts from the first row.
        _offset = 0;
        await LoadAsync();
    }

    private async void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Ignores text changes raised before the control has loaded, and does nothing when no
        // client was supplied.
        if (!IsLoaded || _client == null) return;
        try
        {
            // Cancelling the previous source ends that keystroke's pending delay with
            // TaskCanceledException, which is caught below.
            _searchCts?.Cancel();
            _searchCts = new CancellationTokenSource();
            var token = _searchCts.Token;

            // Typing "a", "ab", "abc" 100 ms apart cancels the first two delays, so one load runs
            // with "abc" 350 ms after the last key. The token check after the delay also covers a
            // cancel that lands after the delay has finished.
            await Task.Delay(350, token);
            if (token.IsCancellationRequested) return;

            _offset = 0;
            await LoadAsync();
        }
        catch (TaskCanceledException) { /* expected on retype */ }
        catch (Exception ex) { AppLogger.Warning($"Search debounce failed: {ex.Message}", "ADMIN"); }
    }

    private async void RoleFilterCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Same guard as the search box: selection changes before the control has loaded, or with
        // no client, trigger no load.
        if (!IsLoaded || _client == null) return;
        _offset = 0;
        await LoadAsync();
    }

    /// <summary>
    /// Opens the row's context menu on a normal button click by finding the first ContextMenu
    /// attached to the button or to one of its visual ancestors.
    /// </summary>
    private void UserActionsButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (sender is not Button btn) return;
            var cm = FindAncestorContextMenu(btn);
            if (cm == null) return;

            // Making the button the PlacementTarget is what lets UserContextMenu_Click read the
            // row from the button's DataContext later.
            cm.PlacementTarget = btn;
            cm.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;

            // Slight vertical margin below the button so it doesn't overlap.
            cm.HorizontalOffset = 0;
            cm.VerticalOffset = 4;

            cm.IsOpen = true;
        }
        catch (Exception ex)
        {
            AppLogger.Warning($"UserActionsButton_Click failed: {ex.Message}", "ADMIN");
        }
    }

    /// <summary>
    /// Routes every context menu item by its string Tag to the matching action for the row the menu
    /// was opened on.
    /// </summary>
    private async void UserContextMenu_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (sender is not MenuItem mi) return;
            var owner = FindOwnerMenu(mi);
            if (owner == null) return;

            // The row is taken from the PlacementTarget's DataContext, else from the menu's own.
            var row = (owner.PlacementTarget as FrameworkElement)?.DataContext as AdminUserRowVm
                      ?? (owner as FrameworkElement)?.DataContext as AdminUserRowVm;
            // A click with no resolvable row, or with a missing or blank Tag, does nothing.
            if (row == null) return;

            var tag = mi.Tag as string ?? string.Empty;
            if (string.IsNullOrWhiteSpace(tag)) return;

            // Close the menu before performing the action to avoid reentrancy
            // (the confirmation MessageBox and server round-trip would otherwise
            // keep the menu alive visually).
            owner.IsOpen = false;

            // Tags not listed fall through silently. "Role:" tags are not in the switch, so they
            // reach only the prefix check below.
            switch (tag)
            {
                case "Ban":      await ToggleUserActiveAsync(row, ban: true); break;
                case "Unban":    await ToggleUserActiveAsync(row, ban: false); break;
                case "ResetPassword": await ResetUserPasswordAsync(row); break;
                case "Warn":     await WarnUserAsync(row); break;
                case "Mute":     await MuteUserAsync(row); break;
                case "Unmute":   await UnmuteUserAsync(row); break;
                case "Kick":     await KickUserAsync(row); break;
            }

            // Role-change menu items use Tag="Role:admin" etc.
            if (tag.StartsWith("Role:", StringComparison.Ordinal))
            {
                // A Tag of "Role:admin" gives "admin", which is passed unchanged to
                // ChangeRoleAsync.
                var newRole = tag.Substring("Role:".Length);
                await ChangeRoleAsync(row, newRole);
            }
        }
        catch (Exception ex)
        {
            // Catching here matters because this is an async void handler, and no caller exists to
            // observe its exceptions.
            AppLogger.Error("UserContextMenu_Click failed.", "ADMIN", ex);
        }
    }

    // ---- Mutations ---------------------------------------------------------

    private async Task ToggleUserActiveAsync(AdminUserRowVm row, bool ban)
    {
        // Ban and unban share this method. The ban flag picks the wording, the extra session
        // warning in the prompt, and which client call runs; both directions need "users.ban". The
        // list reloads only on success.
        if (_client == null) return;
        if (!PermissionManager.Instance.Has("users.ban"))
        {
            MessageBox.Show("شما دسترسی لازم برای این عملیات را ندارید.", "پنل مدیریت",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The same verb feeds both the confirmation prompt and the error message.
        var verb = ban ? "بن" : "آنبن";
        var confirm = MessageBox.Show(
            $"آیا از {verb} کردن کاربر «{row.Username}» مطمئن هستید؟" +
            (ban ? "\n\n⚠️ تمام نشست‌های فعلی این کاربر بسته می‌شود." : ""),
            "پنل مدیریت",
            MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (confirm != MessageBoxResult.Yes) return;

        var result = ban
            ? await _client.BanUserAsync(row.PublicUserId)
            : await _client.UnbanUserAsync(row.PublicUserId);

        if (!result.IsSuccess)
        {
            MessageBox.Show($"عملیات {verb} ناموفق بود:\n\n{result.Error}", "پنل مدیریت",
                MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        // Reloading with the current filters re-fetches the row so it shows the new state.
        await LoadAsync();
    }

    /// <summary>
    /// Changes a user's role after checking "admins.manage" and confirming with the old and new
    /// role names.
    /// </summary>
    private async Task ChangeRoleAsync(AdminUserRowVm row, string newRole)
    {
        if (_client == null) return;
        if (!PermissionManager.Instance.Has("admins.manage"))
        {
            MessageBox.Show("شما دسترسی لازم برای تغییر نقش را ندارید.", "پنل مدیریت",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Choosing the current role, compared case-insensitively ("Admin" against "admin"),
        // returns with no prompt and no request.
        if (string.Equals(row.Role, newRole, StringComparison.OrdinalIgnoreCase)) return;

        var confirm = MessageBox.Show(
            $"آیا از تغییر نقش کاربر «{row.Username}» از «{row.Role}» به «{newRole}» مطمئن هستید؟",
            "پنل مدیریت",
            MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (confirm != MessageBoxResult.Yes) return;

        var result = await _client.SetUserRoleAsync(row.PublicUserId, newRole);
        if (!result.IsSuccess)
        {
            MessageBox.Show($"تغییر نقش ناموفق بود:\n\n{result.Error}", "پنل مدیریت",
                MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        await LoadAsync();
    }

    // ---- Password reset ----------------------------------------------------

    private async Task ResetUserPasswordAsync(AdminUserRowVm row)
    {
        // Password reset is gated by "users.ban" as well. On success, the temporary password in
        // result.Data is copied to the clipboard and shown in a dialog.
        if (_client == null) return;
        if (!PermissionManager.Instance.Has("users.ban"))
        {
            MessageBox.Show("شما دسترسی لازم برای این عملیات را ندارید.", "پنل مدیریت",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var confirm = MessageBox.Show(
            $"آیا از بازنشانی پسورد کاربر «{row.Username}» مطمئن هستید؟\n\n" +
            "⚠️ تمام نشست‌های فعلی این کاربر بسته می‌شود.\n" +
            "⚠️ پسورد موقت فقط یک بار نمایش داده می‌شود.\n" +
            "⚠️ حتماً به کاربر اطلاع دهید.",
            "بازنشانی پسورد",
            MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.Yes) return;

        var result = await _client.ResetPasswordAsync(row.PublicUserId);
        if (!result.IsSuccess)
        {
            MessageBox.Show($"بازنشانی پسورد ناموفق بود:\n\n{result.Error}", "پنل مدیریت",
                MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        // On success Data is taken to be non-null; its TemporaryPassword and Username feed the
        // clipboard copy and the dialog.
        var temp = result.Data!.TemporaryPassword;

        // Copy to clipboard automatically — saves the admin a manual step.
        try { System.Windows.Clipboard.SetText(temp); } catch { /* ignore */ }

        // MessageBox.Show blocks, so the reload below runs only after the admin closes the
        // password dialog.
        MessageBox.Show(
            $"✅ پسورد کاربر «{result.Data.Username}» بازنشانی شد.\n\n" +
            $"🔑 پسورد موقت:\n{temp}\n\n" +
            $"📋 همین حالا در clipboard کپی شد.\n\n" +
            $"⚠️ این پسورد فقط یک بار نمایش داده می‌شود — یادداشت کن!",
            "پسورد موقت",
            MessageBoxButton.OK, MessageBoxImage.Information);
            // Refresh the list
            await LoadAsync();
    }

    // ---- Moderation (warn / mute / kick) -----------------------------------

    private async Task WarnUserAsync(AdminUserRowVm row)
    {
        if (_client == null) return;
        if (!PermissionManager.Instance.Has("users.ban"))
        {
            MessageBox.Show("شما دسترسی لازم برای این عملیات را ندارید.", "پنل مدیریت",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Owning the dialog by the hosting window keeps it modal to that window. ShowDialog
        // returns true only when the dialog is confirmed; cancel or close aborts before any
        // request.
        var dlg = new ModerationDialog(ModerationMode.Warn, row.PublicUserId, row.Username)
        {
            Owner = Window.GetWindow(this),
        };
        if (dlg.ShowDialog() != true) return;

        // The warning reason comes from the dialog.
        var result = await _client.WarnUserAsync(row.PublicUserId, dlg.Reason);
        if (!result.IsSuccess)
        {
            MessageBox.Show($"اخطار ناموفق بود:\n\n{result.Error}", "پنل مدیریت",
                MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        // Data holds the user's warning total after this one, and it is shown in the message.
        MessageBox.Show($"✅ اخطار ثبت شد. مجموع اخطارها: {result.Data}", "پنل مدیریت",
            MessageBoxButton.OK, MessageBoxImage.Information);
        await LoadAsync();
    }

    /// <summary>
    /// Mutes a user for the number of minutes and the reason entered in ModerationDialog, gated by
    /// "users.ban", then reloads the list on success.
    /// </summary>
    private async Task MuteUserAsync(AdminUserRowVm row)
    {
        if (_client == null) return;
        if (!PermissionManager.Instance.Has("users.ban"))
        {
            MessageBox.Show("شما دسترسی لازم برای این عملیات را ندارید.", "پنل مدیریت",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var dlg = new ModerationDialog(ModerationMode.Mute, row.PublicUserId, row.Username)
        {
            Owner = Window.GetWindow(this),
        };
        if (dlg.ShowDialog() != true) return;

        var result = await _client.MuteUserAsync(row.PublicUserId, dlg.DurationMinutes, dlg.Reason);
        if (!result.IsSuccess)
        {
            MessageBox.Show($"سکوت ناموفق بود:\n\n{result.Error}", "پنل مدیریت",
                MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        MessageBox.Show("✅ کاربر سکوت شد.", "پنل مدیریت",
            MessageBoxButton.OK, MessageBoxImage.Information);
        await LoadAsync();
    }

    /// <summary>
    /// Unmuting needs no reason or duration, so a plain Yes/No prompt stands in for the dialog.
    /// </summary>
    private async Task UnmuteUserAsync(AdminUserRowVm row)
    {
        if (_client == null) return;
        if (!PermissionManager.Instance.Has("users.ban"))
        {
            MessageBox.Show("شما دسترسی لازم برای این عملیات را ندارید.", "پنل مدیریت",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var confirm = MessageBox.Show(
            $"آیا از رفع سکوت کاربر «{row.Username}» مطمئن هستید؟",
            "پنل مدیریت",
            MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (confirm != MessageBoxResult.Yes) return;

        var result = await _client.UnmuteUserAsync(row.PublicUserId);
        if (!result.IsSuccess)
        {
            MessageBox.Show($"رفع سکوت ناموفق بود:\n\n{result.Error}", "پنل مدیریت",
                MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        await LoadAsync();
    }

    /// <summary>
    /// Removes a user from rooms with a reason from ModerationDialog. On success, Data is reported
    /// as the number of rooms the user was removed from.
    /// </summary>
    private async Task KickUserAsync(AdminUserRowVm row)
    {
        if (_client == null) return;
        if (!PermissionManager.Instance.Has("users.ban"))
        {
            MessageBox.Show("شما دسترسی لازم برای این عملیات را ندارید.", "پنل مدیریت",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var dlg = new ModerationDialog(ModerationMode.Kick, row.PublicUserId, row.Username)
        {
            Owner = Window.GetWindow(this),
        };
        if (dlg.ShowDialog() != true) return;

        var result = await _client.KickUserAsync(row.PublicUserId, dlg.Reason);
        if (!result.IsSuccess)
        {
            MessageBox.Show($"اخراج ناموفق بود:\n\n{result.Error}", "پنل مدیریت",
                MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        MessageBox.Show($"✅ کاربر از {result.Data} اتاق اخراج شد.", "پنل مدیریت",
            MessageBoxButton.OK, MessageBoxImage.Information);
    }

    // ---- Helpers -----------------------------------------------------------

    private static ContextMenu? FindAncestorContextMenu(DependencyObject start)
    {
        // Starts at the button itself and climbs visual parents. The first element with a
        // ContextMenu wins, so a menu set on the button is used before one set on the row.
        for (var cur = start; cur != null; cur = VisualTreeHelper.GetParent(cur))
        {
            if (cur is FrameworkElement fe && fe.ContextMenu != null)
                return fe.ContextMenu;
        }
        return null;
    }

    /// <summary>
    /// Returns the ContextMenu that contains a menu item, or null at the tree root. Items inside a
    /// ContextMenu are hosted in a popup, so the logical parent is tried first and the visual
    /// parent only when no logical parent exists.
    /// </summary>
    private static ContextMenu? FindOwnerMenu(MenuItem item)
    {
        DependencyObject? cur = item;
        while (cur != null)
        {
            if (cur is ContextMenu cm) return cm;
            var parent = LogicalTreeHelper.GetParent(cur);
            if (parent == null && cur is Visual v)
                parent = VisualTreeHelper.GetParent(cur);
            cur = parent;
        }
        return null;
    }

    /// <summary>
    /// Deletes the user behind a menu item. It resolves the row from the item's DataContext, or
    /// else from the owning ContextMenu and its placement target. It then reads the id and name by
    /// reflection, checks permission, confirms, calls DeleteUserAsync and reloads.
    /// </summary>
    private async void DeleteUser_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        AppLogger.Info($"[DELETE-USER] Handler fired. sender={sender?.GetType().Name}", "RBAC");

        try
        {
            // ─── 1. Extract user from sender ───
            object? item = null;
            if (sender is MenuItem mi)
            {
                item = mi.DataContext;
                AppLogger.Info($"[DELETE-USER] mi.DataContext = {item?.GetType().Name ?? "null"}", "RBAC");

                if (item == null)
                {
                    // Walk up: MenuItem → MenuItem(parent?) → ContextMenu → PlacementTarget → DataContext
                    DependencyObject? src = mi;
                    // Climbs toward the ContextMenu: for a menu item it moves to the ItemsControl
                    // that generated it, otherwise to the element's Parent, and otherwise to the
                    // logical parent. It stops at the first ContextMenu or at null.
                    while (src != null && !(src is ContextMenu))
                    {
                        if (src is MenuItem pm)
                            src = ItemsControl.ItemsControlFromItemContainer(pm);
                        else if (src is FrameworkElement fe && fe.Parent != null)
                            src = fe.Parent;
                        else
                            src = LogicalTreeHelper.GetParent(src);
                    }

                    if (src is ContextMenu cm)
                    {
                        AppLogger.Info($"[DELETE-USER] Found ContextMenu. PlacementTarget={cm.PlacementTarget?.GetType().Name}", "RBAC");
                        // The lookup order is the menu's DataContext, then the placement target's
                        // DataContext, then the first DataContext found by searching beneath the
                        // target.
                        item = cm.DataContext;
                        if (item == null && cm.PlacementTarget is FrameworkElement pt)
                        {
                            item = pt.DataContext;
                            AppLogger.Info($"[DELETE-USER] From PlacementTarget.DataContext = {item?.GetType().Name ?? "null"}", "RBAC");
                        }
                        if (item == null && cm.PlacementTarget is DependencyObject ptd)
                        {
                            item = FindDataContextInTree(ptd);
                            AppLogger.Info($"[DELETE-USER] From tree search = {item?.GetType().Name ?? "null"}", "RBAC");
                        }
                    }
                }
            }
            else
            {
                AppLogger.Warning($"[DELETE-USER] sender is not MenuItem: {sender?.GetType().Name ?? "null"}", "RBAC");
                return;
            }

            if (item == null)
            {
                AppLogger.Warning("[DELETE-USER] Cannot resolve user from DataContext", "RBAC");
                MessageBox.Show("اطلاعات کاربر یافت نشد.\n\n(نمی‌توان DataContext را از منو خواند)",
                    "خطا", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // ─── 2. Read publicUserId/username via reflection ───
            var type = item.GetType();
            // Both values are read by property name, so any DataContext type exposing PublicUserId
            // and Username works. A missing property leaves 0 or an empty name, and an int 42
            // converts to 42L.
            long publicUserId = 0;
            string username = "";

            var pidProp = type.GetProperty("PublicUserId");
            var unameProp = type.GetProperty("Username");

            if (pidProp != null)
                publicUserId = Convert.ToInt64(pidProp.GetValue(item) ?? 0L);
            if (unameProp != null)
                username = unameProp.GetValue(item)?.ToString() ?? "";

            AppLogger.Info($"[DELETE-USER] user={username} publicUserId={publicUserId}", "RBAC");

            // An id of zero or less, including one left at 0 because the property was missing,
            // stops here before any permission check or request.
            if (publicUserId <= 0)
            {
                MessageBox.Show($"شناسه کاربر نامعتبر است (publicUserId={publicUserId}).",
                    "خطا", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // ─── 3. Permission check ───
            var permissionManager = PermissionManager.Instance;
            // Blocks only when all three conditions hold: permissions are loaded, "users.delete"
            // is absent, and the user is not super admin. A super admin without "users.delete"
            // therefore passes.
            if (permissionManager.IsLoaded && !permissionManager.Has("users.delete") && !permissionManager.IsSuperAdmin)
            {
                MessageBox.Show("شما دسترسی حذف کاربر را ندارید.",
                    "خطا", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // ─── 4. Confirm ───
            if (MessageBox.Show(
                $"آیا از حذف کاربر «{username}» مطمئن هستید؟\n\n⚠️ این عملیات قابل بازگشت نیست.",
                "تأیید حذف",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            // ─── 5. API call ───
            AppLogger.Info($"[DELETE-USER] DELETE admin/users/{publicUserId}", "RBAC");

            // Sends the delete for the resolved id; the outcome is logged before either branch
            // runs.
            var resp = await _client.DeleteUserAsync(publicUserId);
            AppLogger.Info($"[DELETE-USER] Response: {(resp.IsSuccess ? "OK" : resp.Error)}", "RBAC");

            if (resp.IsSuccess)
            {
                MessageBox.Show($"کاربر «{username}» با موفقیت حذف شد.",
                    "موفق", MessageBoxButton.OK, MessageBoxImage.Information);

                // ─── 6. Refresh list — try multiple method names ───
                var refreshed = false;
                // Looks up instance methods on this page by name, in this order, and takes the
                // first parameterless one. Here LoadAsync matches first, so the names after it are
                // never reached.
                foreach (var methodName in new[] { "LoadAsync", "RefreshAsync", "ReloadAsync", "Refresh", "Reload", "LoadUsersAsync" })
                {
                    var method = this.GetType().GetMethod(methodName, 
                        System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance,
                        null, Type.EmptyTypes, null); // no parameters
                    
                    // The return type must be exactly Task, so void methods and methods returning
                    // Task<T> are skipped.
                    if (method != null && method.ReturnType == typeof(System.Threading.Tasks.Task))
                    {
                        AppLogger.Info($"[DELETE-USER] Calling refresh method: {methodName}", "RBAC");
                        // The returned Task is awaited, so the list has reloaded before the
                        // handler finishes.
                        var task = method.Invoke(this, null) as System.Threading.Tasks.Task;
                        if (task != null) await task;
                        refreshed = true;
                        break;
                    }
                }

                // Reached only when none of the names matches a parameterless method returning
                // Task.
                if (!refreshed)
                {
                    AppLogger.Warning("[DELETE-USER] No refresh method found — list may not update", "RBAC");
                    MessageBox.Show("کاربر حذف شد ولی لیست refresh نشد. لطفاً صفحه را ببندید و باز کنید.",
                        "توجه", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            else
            {
                // A failed delete logs the status code and shows the error, with no reload.
                AppLogger.Warning($"[DELETE-USER] Delete failed: HTTP {resp.StatusCode} — {resp.Error}", "RBAC");
                MessageBox.Show($"خطای حذف:\n\n{resp.Error}",
                    "خطا", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        catch (Exception ex)
        {
            // The message box shows the exception message together with its type name.
            AppLogger.Error($"[DELETE-USER] Exception: {ex.Message}", "RBAC", ex);
            MessageBox.Show($"خطا: {ex.Message}\n\n{ex.GetType().Name}", "خطا",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
    /// <summary>
    /// Depth-first search that returns the element's own DataContext if set, otherwise the first
    /// non-null DataContext among its visual descendants in child-index order. Any exception during
    /// the walk yields null.
    /// </summary>
    private static object? FindDataContextInTree(DependencyObject parent)
    {
        try
        {
            if (parent is FrameworkElement fe && fe.DataContext != null)
                return fe.DataContext;

            var count = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                var result = FindDataContextInTree(child);
                if (result != null) return result;
            }
        }
        catch { }
        return null;
    }
}
