/*
 * Implements the mini game's prestige reset, a file-backed achievement list, and the achievement
 * and gem shop buttons on the mini game page. DoPrestige, CheckAchievementsOnHit,
 * CheckAchievementsOnGold and CheckAchievementsOnUpgrade test thresholds and call
 * UnlockAchievement with fixed indices, which sets a flag in _achievementUnlocked, saves the whole
 * list, and shows a fading toast. The index positions are shared by _achievementUnlocked,
 * _achNames, _achDescs and the lines of the saved file. Clicking the achievement button calls
 * OpenAchievements, which builds a fresh overlay from the current flags. Panels are layered by
 * z-index: buttons at 500, the overlay at 1000, toasts at 1500.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GalmeLin.APP.Services;

namespace GalmeLin.APP
{
    public partial class MainWindow
    {
        /// <summary>
        /// Prestige trades gold and upgrade levels for gems and a higher prestige level, after the
        /// player confirms with Yes. Any other answer returns before any state changes.
        /// </summary>
        private void DoPrestige()
        {
            try
            {
                // Gems are computed from the current state before anything is reset, so the dialog
                // and the later addition use the same amount.
                var gemsEarned = GetGemsEarnedForPrestige();
                // The dialog previews the multiplier for the level being reached. For example, at
                // level 2 it shows +30% (3 × 10).
                var nextLevel = _prestigeLevel + 1;
                var result = MessageBox.Show(
                    $"آیا مطمئنی می‌خوای تجدید قوا کنی؟\n\n" +
                    $"👑 سطح فعلی: {_prestigeLevel}\n" +
                    $"💎 گوهر دریافتی: +{gemsEarned}\n" +
                    $"⚡ ضریب جدید: +{nextLevel * 10}%\n\n" +
                    $"⚠️ آپگریدها و طلا ریست می‌شوند!",
                    "تجدید قوا", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (result != MessageBoxResult.Yes)
                    return;

                // Gems are added and the level is raised before the achievement check, so the
                // first prestige moves _prestigeLevel from 0 to 1 and meets the level >= 1 test.
                _totalGems += gemsEarned;
                _prestigeLevel++;

                // Each sound call has its own empty catch, so a playback failure neither skips the
                // second sound nor aborts the prestige.
                try { GameSoundService.Play(GameSoundType.NewRecord); } catch { }
                try { GameSoundService.Play(GameSoundType.Combo); } catch { }

                CheckAchievementsOnPrestige();

                // Gold and all four upgrade levels go back to zero, while gems, prestige level and
                // unlocked achievements are kept.
                _totalGold = 0;
                _upgradeArrowSpeedLevel = 0;
                _upgradeAccuracyLevel = 0;
                _upgradeScoreMultLevel = 0;
                _upgradeComboStabilityLevel = 0;

                // The reset values are saved and then shown in the UI. Any exception in this block
                // is logged by the outer catch and is not reported to the player.
                SaveGold();
                SaveGems();
                SaveUpgrades();
                UpdateGoldDisplay();
                UpdateShopUI();

                AppLogger.Info($"[MiniGame] PRESTIGE! Level={_prestigeLevel}, Gems={_totalGems}", "GAME");
                MessageBox.Show(
                    $"👑 تجدید قوا انجام شد!\n\n" +
                    $"سطح: {_prestigeLevel}\n" +
                    $"💎 گوهر: {_totalGems}\n" +
                    $"⚡ ضریب: +{_prestigeLevel * 10}%",
                    "موفق", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                AppLogger.Warning($"DoPrestige failed: {ex.Message}", "GAME");
            }
        }

        /// <summary>
        /// The data folder under LocalApplicationData is created on every call if it is missing, so
        /// callers can read or write the file without checking first.
        /// </summary>
        private string GetAchievementsFilePath()
        {
            var folder = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "GalmeLin", "Data");
            if (!System.IO.Directory.Exists(folder))
                System.IO.Directory.CreateDirectory(folder);
            return System.IO.Path.Combine(folder, "minigame_achievements.txt");
        }

        /// <summary>
        /// Loads flags line by line: line i sets achievement i only when its trimmed text is
        /// exactly "1". Flags are only ever set to true here, never cleared. If there are more
        /// lines than achievements, the extra lines are ignored. If there are fewer, the remaining
        /// flags stay as they were. A missing file leaves every flag unchanged.
        /// </summary>
        private void LoadAchievements()
        {
            try
            {
                var path = GetAchievementsFilePath();
                if (!System.IO.File.Exists(path)) return;
                var lines = System.IO.File.ReadAllLines(path);
                // The bound is the smaller of the two lengths, so a file written with a different
                // achievement count cannot index past the array.
                for (int i = 0; i < Math.Min(lines.Length, _achievementUnlocked.Length); i++)
                    if (lines[i].Trim() == "1") _achievementUnlocked[i] = true;
            }
            catch (Exception ex) { AppLogger.Warning($"LoadAchievements failed: {ex.Message}", "GAME"); }
        }

        private void SaveAchievements()
        {
            try
            {
                // Always writes exactly _achievementUnlocked.Length lines, replacing the whole
                // file, so the line order must stay aligned with the achievement indices.
                var lines = new string[_achievementUnlocked.Length];
                for (int i = 0; i < _achievementUnlocked.Length; i++)
                    lines[i] = _achievementUnlocked[i] ? "1" : "0";
                System.IO.File.WriteAllLines(GetAchievementsFilePath(), lines);
            }
            catch (Exception ex) { AppLogger.Warning($"SaveAchievements failed: {ex.Message}", "GAME"); }
        }

        /// <summary>
        /// Counts the true entries in _achievementUnlocked. The result feeds the "count/total"
        /// labels in UnlockAchievement and CreateAchOverlay.
        /// </summary>
        private int GetAchievementsCount()
        {
            int count = 0;
            for (int i = 0; i < _achievementUnlocked.Length; i++)
                if (_achievementUnlocked[i]) count++;
            return count;
        }

        /// <summary>
        /// Invalid indices and achievements that are already unlocked return at once. This makes
        /// repeated calls from the per-hit checks harmless: only the first qualifying call saves,
        /// shows a toast and logs.
        /// </summary>
        private void UnlockAchievement(int index)
        {
            if (index < 0 || index >= _achievementUnlocked.Length) return;
            if (_achievementUnlocked[index]) return;
            _achievementUnlocked[index] = true;
            // The flag is persisted right away, so an unlock survives even if the session ends
            // before any other save.
            SaveAchievements();
            ShowAchievementToast(index);
            AppLogger.Info($"[MiniGame] Achievement unlocked: {_achNames[index]}", "GAME");
            // _achCountText exists only after the overlay has been built. When it exists, the
            // label is refreshed here so an open overlay shows the new count.
            if (_achCountText != null) _achCountText.Text = $"🏆 {GetAchievementsCount()}/{_achievementUnlocked.Length}";
        }

        /// <summary>
        /// Adds a temporary banner at the top center of the mini game page. It fades in over 300
        /// ms, stays for 3 seconds, fades out over 400 ms, and is then removed from the panel. Each
        /// unlock adds its own banner at the same spot.
        /// </summary>
        private void ShowAchievementToast(int index)
        {
            try { GameSoundService.Play(GameSoundType.HitGolden); } catch { }
            try
            {
                if (MiniGamePagePanel == null) return;
                var toast = new Border
                {
                    Background = new SolidColorBrush(Color.FromArgb(0xEE, 0x16, 0x11, 0x24)),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(0xFB, 0xBF, 0x24)),
                    BorderThickness = new Thickness(2),
                    CornerRadius = new CornerRadius(12),
                    Padding = new Thickness(16, 10, 16, 10),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(0, 20, 0, 0),
                    Effect = new System.Windows.Media.Effects.DropShadowEffect
                    {
                        BlurRadius = 20, ShadowDepth = 0, Opacity = 0.9,
                        Color = System.Windows.Media.Color.FromRgb(0xFB, 0xBF, 0x24)
                    }
                };
                var tp = new StackPanel();
                tp.Children.Add(new TextBlock
                {
                    Text = "🏆 دستاورد باز شد!", FontSize = 14, FontWeight = FontWeights.Black,
                    Foreground = new SolidColorBrush(Color.FromRgb(0xFB, 0xBF, 0x24)),
                    HorizontalAlignment = HorizontalAlignment.Center
                });
                tp.Children.Add(new TextBlock
                {
                    Text = _achNames[index], FontSize = 16, FontWeight = FontWeights.Bold,
                    Foreground = System.Windows.Media.Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 4, 0, 0)
                });
                toast.Child = tp;
                // Z-index 1500 draws the toast above the achievement overlay (1000) and the page
                // buttons (500).
                Panel.SetZIndex(toast, 1500);
                MiniGamePagePanel?.Children.Add(toast);
                // Opacity starts at 0 so the first rendered frame does not flash the toast at full
                // opacity before the fade-in animation takes over.
                toast.Opacity = 0;
                var da = new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(300));
                toast.BeginAnimation(OpacityProperty, da);
                var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
                timer.Tick += (s, e) =>
                {
                    // The timer stops itself on its first tick, so the fade-out and removal run
                    // only once per toast.
                    timer.Stop();
                    var fa = new System.Windows.Media.Animation.DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(400));
                    // The toast is removed only when the fade-out completes, so the fade-out can
                    // finish before the banner disappears.
                    fa.Completed += (_, _) => { try { MiniGamePagePanel?.Children.Remove(toast); } catch { } };
                    toast.BeginAnimation(OpacityProperty, fa);
                };
                timer.Start();
            }
            catch { }
        }

        /// <summary>
        /// Runs every condition on each hit. Thresholds are cumulative: a score of 1200 unlocks
        /// indices 0, 1 and 2 in the same call. UnlockAchievement skips the ones that are already
        /// unlocked.
        /// </summary>
        private void CheckAchievementsOnHit(ParticleType type, bool isCritical)
        {
            try
            {
                if (_currentScore >= 100) UnlockAchievement(0);
                if (_currentScore >= 500) UnlockAchievement(1);
                if (_currentScore >= 1000) UnlockAchievement(2);
                if (_comboCount >= 5) UnlockAchievement(3);
                if (_comboCount >= 10) UnlockAchievement(4);
                if (_comboCount >= 20) UnlockAchievement(5);
                // Index 6 responds to the current hit being critical. Index 7 reads the running
                // _criticalHits total.
                if (isCritical) UnlockAchievement(6);
                if (_criticalHits >= 10) UnlockAchievement(7);
                if (type == ParticleType.Golden) UnlockAchievement(8);
                if (_goldenKillsCount >= 10) UnlockAchievement(9);
                if (type == ParticleType.Spaceship) UnlockAchievement(10);
                if (_ufoKillsCount >= 3) UnlockAchievement(11);
                if (type == ParticleType.Bomb) UnlockAchievement(12);
                if (type == ParticleType.Ice) UnlockAchievement(13);
                // The 2000-point score goal uses index 19, out of sequence with the other score
                // goals. Index 19 also sits after the gold, upgrade and prestige indices.
                if (_currentScore >= 2000) UnlockAchievement(19);
            }
            catch { }
        }

        /// <summary>
        /// These checks read _totalGold, which DoPrestige sets back to 0. Once unlocked, the
        /// achievements stay unlocked after that reset.
        /// </summary>
        private void CheckAchievementsOnGold()
        {
            try
            {
                if (_totalGold >= 10) UnlockAchievement(14);
                if (_totalGold >= 100) UnlockAchievement(15);
            }
            catch { }
        }

        private void CheckAchievementsOnUpgrade()
        {
            try
            {
                // Index 16 unlocks when the four levels sum to at least 1, which is true as soon
                // as any single upgrade is bought.
                var totalLevel = _upgradeArrowSpeedLevel + _upgradeAccuracyLevel
                    + _upgradeScoreMultLevel + _upgradeComboStabilityLevel;
                if (totalLevel >= 1) UnlockAchievement(16);
                // Index 17 requires each of the four levels to reach 5 separately, not a combined
                // total. For example, levels 20, 0, 0, 0 sum to 20 but do not unlock it.
                if (_upgradeArrowSpeedLevel >= 5 && _upgradeAccuracyLevel >= 5
                    && _upgradeScoreMultLevel >= 5 && _upgradeComboStabilityLevel >= 5)
                    UnlockAchievement(17);
            }
            catch { }
        }

        /// <summary>
        /// DoPrestige calls this after incrementing _prestigeLevel, so the first prestige already
        /// qualifies.
        /// </summary>
        private void CheckAchievementsOnPrestige()
        {
            try
            {
                if (_prestigeLevel >= 1) UnlockAchievement(18);
            }
            catch { }
        }

        /// <summary>
        /// Any earlier button is removed before a new one is added, so calling this again does not
        /// leave two trophy buttons on the page.
        /// </summary>
        private void CreateAchButton()
        {
            try
            {
                if (MiniGamePagePanel == null) return;
                if (_achButton != null)
                {
                    try { MiniGamePagePanel?.Children.Remove(_achButton); } catch { }
                }
                _achButton = new Button
                {
                    Content = "🏆", Width = 56, Height = 56, FontSize = 22,
                    Background = new SolidColorBrush(Color.FromArgb(0xCC, 0x2A, 0x1F, 0x45)),
                    Foreground = new SolidColorBrush(Color.FromRgb(0xFB, 0xBF, 0x24)),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(0xFB, 0xBF, 0x24)),
                    BorderThickness = new Thickness(2), HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 148, 20, 0),
                    Cursor = System.Windows.Input.Cursors.Hand
                };
                _achButton.Template = CreateRoundButtonTemplate();
                _achButton.Click += (s, e) => OpenAchievements();
                // Z-index 500 keeps the button below the overlay, so the open overlay covers it.
                Panel.SetZIndex(_achButton, 500);
                MiniGamePagePanel?.Children.Add(_achButton);
            }
            catch (Exception ex) { AppLogger.Warning($"CreateAchButton failed: {ex.Message}", "GAME"); }
        }

        /// <summary>
        /// Builds the overlay collapsed and adds it to the page. It returns without doing anything
        /// if an overlay already exists, so the rows reflect the unlock state at build time only.
        /// OpenAchievements relies on this by discarding the old overlay before calling it.
        /// </summary>
        private void CreateAchOverlay()
        {
            try
            {
                if (MiniGamePagePanel == null || _achOverlay != null) return;
                _achOverlay = new Border
                {
                    Background = new SolidColorBrush(Color.FromArgb(0xDD, 0x00, 0x00, 0x00)),
                    HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch,
                    Visibility = Visibility.Collapsed
                };
                Panel.SetZIndex(_achOverlay, 1000);
                var card = new Border
                {
                    Width = 520, MaxHeight = 600, Padding = new Thickness(24),
                    Background = new SolidColorBrush(Color.FromRgb(0x16, 0x11, 0x24)),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(0xFB, 0xBF, 0x24)),
                    BorderThickness = new Thickness(2), CornerRadius = new CornerRadius(20),
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                    Effect = new System.Windows.Media.Effects.DropShadowEffect
                    {
                        BlurRadius = 40, ShadowDepth = 0, Opacity = 0.9,
                        Color = System.Windows.Media.Color.FromRgb(0xFB, 0xBF, 0x24)
                    }
                };
                var sp = new StackPanel();
                sp.Children.Add(new TextBlock
                {
                    Text = "🏆 دستاوردها", FontSize = 26, FontWeight = FontWeights.Black,
                    Foreground = new SolidColorBrush(Color.FromRgb(0xFB, 0xBF, 0x24)),
                    HorizontalAlignment = HorizontalAlignment.Center
                });
                // The count label is stored in a field, replacing any earlier one, so
                // UnlockAchievement updates the label of the overlay built most recently.
                _achCountText = new TextBlock
                {
                    Text = $"🏆 {GetAchievementsCount()}/{_achievementUnlocked.Length}", FontSize = 16, FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush(Color.FromRgb(0x10, 0xB9, 0x81)),
                    HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 8, 0, 16)
                };
                sp.Children.Add(_achCountText);
                var scroll = new ScrollViewer { Height = 400, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
                var listPanel = new StackPanel();
                // Builds one row per achievement index, using the same index into _achNames and
                // _achDescs. Unlocked rows use green colors and a check mark; locked rows use grey
                // colors and a lock.
                for (int i = 0; i < _achievementUnlocked.Length; i++)
                {
                    bool unlocked = _achievementUnlocked[i];
                    var row = new Border
                    {
                        Background = new SolidColorBrush(unlocked
                            ? Color.FromArgb(0x55, 0x10, 0xB9, 0x81)
                            : Color.FromArgb(0x33, 0x2A, 0x1F, 0x45)),
                        BorderBrush = new SolidColorBrush(unlocked
                            ? Color.FromRgb(0x10, 0xB9, 0x81)
                            : Color.FromRgb(0x4B, 0x55, 0x63)),
                        BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
                        Padding = new Thickness(10), Margin = new Thickness(0, 0, 0, 6)
                    };
                    var rp = new StackPanel();
                    rp.Children.Add(new TextBlock
                    {
                        Text = (unlocked ? "✅ " : "🔒 ") + _achNames[i], FontSize = 14, FontWeight = FontWeights.Bold,
                        Foreground = new SolidColorBrush(unlocked
                            ? Color.FromRgb(0x10, 0xB9, 0x81)
                            : Color.FromRgb(0x94, 0xA3, 0xB8))
                    });
                    rp.Children.Add(new TextBlock
                    {
                        Text = _achDescs[i], FontSize = 11,
                        Foreground = new SolidColorBrush(Color.FromRgb(0x94, 0xA3, 0xB8))
                    });
                    row.Child = rp;
                    listPanel.Children.Add(row);
                }
                scroll.Content = listPanel;
                sp.Children.Add(scroll);
                var closeBtn = new Button
                {
                    Content = "بستن", Height = 44, FontSize = 15, FontWeight = FontWeights.Bold,
                    Background = new SolidColorBrush(Color.FromRgb(0xEF, 0x44, 0x44)),
                    Foreground = System.Windows.Media.Brushes.White, BorderThickness = new Thickness(0),
                    Margin = new Thickness(0, 12, 0, 0), Cursor = System.Windows.Input.Cursors.Hand
                };
                closeBtn.Template = CreateRoundButtonTemplate();
                // Closing only collapses the overlay and leaves it in the panel. The next
                // OpenAchievements call removes it and builds a new one.
                closeBtn.Click += (s, e) => { if (_achOverlay != null) _achOverlay.Visibility = Visibility.Collapsed; };
                sp.Children.Add(closeBtn);
                card.Child = sp;
                _achOverlay.Child = card;
                MiniGamePagePanel?.Children.Add(_achOverlay);
            }
            catch (Exception ex) { AppLogger.Warning($"CreateAchOverlay failed: {ex.Message}", "GAME"); }
        }

        /// <summary>
        /// The old overlay is removed and the field nulled first, because CreateAchOverlay returns
        /// early while _achOverlay is set. Without this step, achievements unlocked since the last
        /// build would still show as locked.
        /// </summary>
        private void OpenAchievements()
        {
            if (_achOverlay != null)
            {
                try { MiniGamePagePanel?.Children.Remove(_achOverlay); } catch { }
                _achOverlay = null;
            }
            CreateAchOverlay();
            // The check is needed because CreateAchOverlay can leave _achOverlay null, for example
            // when MiniGamePagePanel is null or the build threw an exception.
            if (_achOverlay != null) _achOverlay.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Follows the same remove-then-recreate pattern as CreateAchButton, placed below the
        /// trophy button at top margin 216. A click calls OpenGemShop.
        /// </summary>
        private void CreateGemShopButton()
        {
            try
            {
                if (MiniGamePagePanel == null) return;
                if (_gemShopBtn != null)
                {
                    try { MiniGamePagePanel?.Children.Remove(_gemShopBtn); } catch { }
                }
                _gemShopBtn = new Button
                {
                    Content = "💎", Width = 56, Height = 56, FontSize = 22,
                    Background = new SolidColorBrush(Color.FromArgb(0xCC, 0x2A, 0x1F, 0x45)),
                    Foreground = new SolidColorBrush(Color.FromRgb(0x38, 0xBD, 0xF8)),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(0x38, 0xBD, 0xF8)),
                    BorderThickness = new Thickness(2), HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 216, 20, 0),
                    Cursor = System.Windows.Input.Cursors.Hand
                };
                _gemShopBtn.Template = CreateRoundButtonTemplate();
                _gemShopBtn.Click += (s, e) => OpenGemShop();
                Panel.SetZIndex(_gemShopBtn, 500);
                MiniGamePagePanel?.Children.Add(_gemShopBtn);
            }
            catch (Exception ex) { AppLogger.Warning($"CreateGemShopButton failed: {ex.Message}", "GAME"); }
        }
    }
}
