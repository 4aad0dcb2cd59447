/*
 * Builds the mini-game's gem shop and leaderboard as overlays added in code to MiniGamePagePanel,
 * and keeps the leaderboard and player name in text files under the user's local application data.
 * The shop reads the gem count and the four upgrade flags when it opens; a purchase changes them,
 * saves through SaveGems and reopens the shop so the rows show the new state. Scores go through
 * AddLeaderboardEntry, which keeps the shared _leaderboard list sorted and cut to ten before
 * writing it out. The leaderboard overlay also edits _playerName, which only affects entries added
 * later. Every step logs or swallows its own exceptions instead of passing them to the caller.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using GalmeLin.APP.Services;

namespace GalmeLin.APP
{
    public partial class MainWindow : Window
    {
        #region Gem Shop
        /// <summary>
        /// Builds a new overlay on every call from the current gem count, prestige level and
        /// upgrade flags, so it is also how the shop gets refreshed after a purchase.
        /// </summary>
        private void OpenGemShop()
        {
            try
            {
                // A previous overlay may still be in the panel, only collapsed by its close
                // button, so it is removed before the new one is built.
                if (_gemShopOverlay != null)
                {
                    try { MiniGamePagePanel?.Children.Remove(_gemShopOverlay); } catch { }
                    _gemShopOverlay = null;
                }
                if (MiniGamePagePanel == null) return;

                _gemShopOverlay = new Border
                {
                    Background = new SolidColorBrush(Color.FromArgb(221, 0, 0, 0)),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    VerticalAlignment = VerticalAlignment.Stretch
                };
                // 1100 puts the shop above the leaderboard button at 500; the nearly opaque
                // stretched background also catches clicks meant for the page below.
                System.Windows.Controls.Panel.SetZIndex(_gemShopOverlay, 1100);

                var panel = new Border
                {
                    Width = 480,
                    Padding = new Thickness(24),
                    Background = new SolidColorBrush(Color.FromRgb(22, 17, 36)),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(56, 189, 248)),
                    BorderThickness = new Thickness(2),
                    CornerRadius = new CornerRadius(20),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Effect = new DropShadowEffect { BlurRadius = 40, ShadowDepth = 0, Opacity = 0.9, Color = Color.FromRgb(56, 189, 248) }
                };

                var content = new StackPanel();

                // Title
                content.Children.Add(new TextBlock
                {
                    Text = "💎 فروشگاه گوهر",
                    FontSize = 26,
                    FontWeight = FontWeights.Black,
                    Foreground = new SolidColorBrush(Color.FromRgb(56, 189, 248)),
                    HorizontalAlignment = HorizontalAlignment.Center
                });
                content.Children.Add(new TextBlock
                {
                    Text = $"💎 گوهر: {_totalGems}   |   👑 Prestige: {_prestigeLevel}",
                    FontSize = 15, FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush(Color.FromRgb(16, 185, 129)),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 8, 0, 16)
                });
                content.Children.Add(new Border { Height = 1, Background = new SolidColorBrush(Color.FromRgb(75, 85, 99)), Margin = new Thickness(0, 0, 0, 12) });

                // Upgrade items data
                string[] icons = { "🎯", "⚡", "🔥", "👑" };
                string[] titles = { "تیر سه‌تایی", "سرعت ×۲ دائمی", "Critical ۳۰٪", "تم طلایی" };
                string[] descs = { "روی Combo 10+ → تیر دوم", "همه تیرها ۲ برابر سریع‌تر", "همیشه ۳۰٪ Critical", "رنگ‌بندی سلطنتی" };
                // The owned flags are read once here; a row does not change if a flag changes
                // while the shop stays open.
                bool[] owned = { _gemUpgTripleShot, _gemUpgDoubleSpeed, _gemUpgCrit30, _gemUpgGoldenTheme };

                // Index i ties together the four arrays, _gemUpgCosts[i] and the case with the
                // same number in BuyGemUpgrade, so reordering any one of them alone would sell one
                // upgrade under another's title.
                for (int i = 0; i < 4; i++)
                {
                    // A for-loop variable is a single variable shared by all iterations, so
                    // without this copy every button's click handler would see the final value 4,
                    // which BuyGemUpgrade rejects.
                    int idx = i;
                    bool isOwned = owned[i];
                    int cost = _gemUpgCosts[i];
                    var row = new Border
                    {
                        Background = new SolidColorBrush(isOwned
                            ? Color.FromArgb(85, 16, 185, 129)
                            : Color.FromArgb(51, 42, 31, 69)),
                        BorderBrush = new SolidColorBrush(isOwned ? Color.FromRgb(16, 185, 129) : Color.FromRgb(75, 85, 99)),
                        BorderThickness = new Thickness(2),
                        CornerRadius = new CornerRadius(12),
                        Padding = new Thickness(12),
                        Margin = new Thickness(0, 0, 0, 10)
                    };

                    var g = new Grid();
                    g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                    var info = new StackPanel();
                    info.Children.Add(new TextBlock
                    {
                        Text = icons[i] + " " + titles[i],
                        FontSize = 15, FontWeight = FontWeights.Bold,
                        Foreground = new SolidColorBrush(isOwned ? Color.FromRgb(16, 185, 129) : Color.FromRgb(56, 189, 248))
                    });
                    info.Children.Add(new TextBlock
                    {
                        Text = descs[i],
                        FontSize = 11,
                        Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184))
                    });
                    if (isOwned)
                        info.Children.Add(new TextBlock { Text = "✅ خریداری شده", FontSize = 11, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(Color.FromRgb(16, 185, 129)), Margin = new Thickness(0, 2, 0, 0) });
                    Grid.SetColumn(info, 0);
                    g.Children.Add(info);

                    // Owned rows get no price or button, so an upgrade cannot be bought from a row
                    // marked as owned.
                    if (!isOwned)
                    {
                        var buy = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                        buy.Children.Add(new TextBlock
                        {
                            Text = $"💎 {cost}",
                            FontSize = 13, FontWeight = FontWeights.Bold,
                            Foreground = new SolidColorBrush(Color.FromRgb(56, 189, 248)),
                            HorizontalAlignment = HorizontalAlignment.Right,
                            Margin = new Thickness(0, 0, 0, 4)
                        });
                        // Whether the button is enabled is decided once, from the gem count when
                        // the shop is built; BuyGemUpgrade checks the count again.
                        var btn = new Button
                        {
                            Content = _totalGems >= cost ? "خرید" : "کمبود",
                            Width = 80, Height = 36, FontSize = 13, FontWeight = FontWeights.Bold,
                            Background = new SolidColorBrush(_totalGems >= cost ? Color.FromRgb(56, 189, 248) : Color.FromRgb(75, 85, 99)),
                            Foreground = Brushes.White, BorderThickness = new Thickness(0), Cursor = Cursors.Hand,
                            IsEnabled = _totalGems >= cost
                        };
                        btn.Template = CreateRoundButtonTemplate();
                        btn.Click += (s, e) => BuyGemUpgrade(idx);
                        buy.Children.Add(btn);
                        Grid.SetColumn(buy, 1);
                        g.Children.Add(buy);
                    }

                    row.Child = g;
                    content.Children.Add(row);
                }

                // Close button
                var closeBtn = new Button
                {
                    Content = "بستن",
                    Height = 44, FontSize = 15, FontWeight = FontWeights.Bold,
                    Background = new SolidColorBrush(Color.FromRgb(239, 68, 68)),
                    Foreground = Brushes.White, BorderThickness = new Thickness(0),
                    Margin = new Thickness(0, 8, 0, 0), Cursor = Cursors.Hand
                };
                closeBtn.Template = CreateRoundButtonTemplate();
                // Closing only hides the overlay; the hidden element stays in the panel until the
                // next OpenGemShop removes it.
                closeBtn.Click += (s, e) => { if (_gemShopOverlay != null) _gemShopOverlay.Visibility = Visibility.Collapsed; };
                content.Children.Add(closeBtn);

                panel.Child = content;
                _gemShopOverlay.Child = panel;
                MiniGamePagePanel?.Children.Add(_gemShopOverlay);
            }
            catch (Exception ex) { AppLogger.Warning("OpenGemShop failed: " + ex.Message, "GAME"); }
        }

        /// <summary>
        /// Spends gems on upgrade idx (0 to 3), sets its flag, saves, and rebuilds the shop. For
        /// example, with 120 gems and a cost of 100, the count drops to 20 and the reopened shop
        /// shows that row as owned.
        /// </summary>
        private void BuyGemUpgrade(int idx)
        {
            try
            {
                if (idx < 0 || idx >= 4) return;
                int cost = _gemUpgCosts[idx];
                // Too few gems makes the call do nothing, with no sound and no message.
                if (_totalGems < cost) return;

                // Gems are taken before the sounds play; each sound is wrapped on its own, so a
                // sound failure cannot stop the flag or the save.
                _totalGems -= cost;
                try { GameSoundService.Play(GameSoundType.HitGolden); } catch { }
                try { GameSoundService.Play(GameSoundType.Combo); } catch { }

                switch (idx)
                {
                    case 0: _gemUpgTripleShot = true; break;
                    case 1: _gemUpgDoubleSpeed = true; break;
                    case 2: _gemUpgCrit30 = true; break;
                    case 3: _gemUpgGoldenTheme = true; break;
                }

                // Apply theme immediately if golden theme bought
                if (idx == 3) { try { CreateBow(); } catch { } }

                // Saving comes before the display update and the rebuild, so the gem count and
                // flags are persisted even if building the UI fails.
                SaveGems();
                UpdateGoldDisplay();
                // Refresh shop
                OpenGemShop();
                AppLogger.Info($"[MiniGame] Gem upgrade bought: {idx}", "GAME");
            }
            catch (Exception ex) { AppLogger.Warning("BuyGemUpgrade failed: " + ex.Message, "GAME"); }
        }
        #endregion

        #region LEADERBOARD SYSTEM
        /// <summary>
        /// Each call creates the data folder if it is missing, so the path it returns can be
        /// written straight away.
        /// </summary>
        private string GetLeaderboardFilePath()
        {
            string dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalmeLin", "Data");
            if (!Directory.Exists(dataDir)) Directory.CreateDirectory(dataDir);
            return Path.Combine(dataDir, "minigame_leaderboard.txt");
        }

        private string GetPlayerNameFilePath()
        {
            string dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalmeLin", "Data");
            if (!Directory.Exists(dataDir)) Directory.CreateDirectory(dataDir);
            return Path.Combine(dataDir, "minigame_player_name.txt");
        }

        /// <summary>
        /// Replaces the in-memory board with the file's contents. A missing file leaves the board
        /// empty, and a file with more than ten lines is loaded whole, since trimming to ten
        /// happens only in AddLeaderboardEntry.
        /// </summary>
        private void LoadLeaderboard()
        {
            try
            {
                _leaderboard.Clear();
                string path = GetLeaderboardFilePath();
                if (!File.Exists(path)) return;
                string[] lines = File.ReadAllLines(path);
                foreach (string line in lines)
                {
                    string[] parts = line.Split('|');
                    // A line is kept only if it has exactly four '|'-separated fields and the
                    // second parses as an int; the flag is true only for the exact text "1".
                    if (parts.Length == 4 && int.TryParse(parts[1], out int score))
                        _leaderboard.Add((parts[0], score, parts[2], parts[3] == "1"));
                }
                // Sorts by score, highest first, because the rest of the code treats index 0 as
                // the top score.
                _leaderboard.Sort((a, b) => b.Score.CompareTo(a.Score));
            }
            catch (Exception ex) { AppLogger.Warning("LoadLeaderboard failed: " + ex.Message, "GAME"); }
        }

        /// <summary>
        /// Rewrites the whole file from the list in its current order, one name|score|date|flag
        /// line per entry, in the format LoadLeaderboard parses.
        /// </summary>
        private void SaveLeaderboard()
        {
            try
            {
                var lines = new List<string>();
                foreach (var e in _leaderboard)
                    lines.Add($"{e.Name}|{e.Score}|{e.Date}|{(e.IsNewRecord ? "1" : "0")}");
                File.WriteAllLines(GetLeaderboardFilePath(), lines.ToArray());
            }
            catch (Exception ex) { AppLogger.Warning("SaveLeaderboard failed: " + ex.Message, "GAME"); }
        }

        /// <summary>
        /// The text is trimmed, and an empty or whitespace-only file leaves _playerName as it was.
        /// Errors are dropped without logging.
        /// </summary>
        private void LoadPlayerName()
        {
            try
            {
                string path = GetPlayerNameFilePath();
                if (File.Exists(path))
                {
                    string name = File.ReadAllText(path).Trim();
                    if (!string.IsNullOrEmpty(name)) _playerName = name;
                }
            }
            catch { }
        }

        /// <summary>
        /// Writes _playerName as it is; LoadPlayerName trims it when reading it back.
        /// </summary>
        private void SavePlayerName()
        {
            try { File.WriteAllText(GetPlayerNameFilePath(), _playerName); }
            catch { }
        }

        private string GetPersianDate()
        {
            try
            {
                var cal = new PersianCalendar();
                DateTime dt = DateTime.Now;
                // The year is not padded, and month and day are padded to two digits (month 7 and
                // day 5 give 07 and 05). The slashes here are literal, while in the fallback
                // format "/" is replaced by the current culture's date separator.
                return $"{cal.GetYear(dt)}/{cal.GetMonth(dt):D2}/{cal.GetDayOfMonth(dt):D2}";
            }
            catch { return DateTime.Now.ToString("yyyy/MM/dd"); }
        }

        /// <summary>
        /// Adds one score under the current player name, then re-sorts, trims to ten and saves. A
        /// score of zero or less is ignored, and a blank name is stored as the fixed default shown
        /// on the next line.
        /// </summary>
        private void AddLeaderboardEntry(int score, bool isNewRecord)
        {
            try
            {
                if (score <= 0) return;
                string name = string.IsNullOrWhiteSpace(_playerName) ? "پهلوان" : _playerName;
                _leaderboard.Add((name, score, GetPersianDate(), false));
                _leaderboard.Sort((a, b) => b.Score.CompareTo(a.Score));
                // With ten entries already stored, adding one makes eleven; after the sort,
                // RemoveRange(10, 1) drops the lowest, which can be the new score itself.
                if (_leaderboard.Count > 10)
                    _leaderboard.RemoveRange(10, _leaderboard.Count - 10);
                // The crown flag is recomputed after every insertion, so exactly the top entry
                // ends up flagged, whatever flag an entry was added or loaded with.
                for (int i = 0; i < _leaderboard.Count; i++)
                    _leaderboard[i] = (_leaderboard[i].Name, _leaderboard[i].Score, _leaderboard[i].Date, i == 0);
                SaveLeaderboard();
                AppLogger.Info($"[MiniGame] Leaderboard entry added: {name} = {score}", "GAME");
            }
            catch (Exception ex) { AppLogger.Warning("AddLeaderboardEntry failed: " + ex.Message, "GAME"); }
        }

        /// <summary>
        /// Puts the 🏅 button at the top right of the mini-game panel, 284 units down and 20 in from
        /// the right, and wires it to OpenLeaderboard.
        /// </summary>
        private void CreateLeaderboardButton()
        {
            try
            {
                if (MiniGamePagePanel == null) return;
                // Removing the old button first means repeated calls leave a single button in the
                // panel.
                if (_leaderboardBtn != null)
                    try { MiniGamePagePanel?.Children.Remove(_leaderboardBtn); } catch { }

                _leaderboardBtn = new Button
                {
                    Content = "🏅",
                    Width = 56, Height = 56, FontSize = 22,
                    Background = new SolidColorBrush(Color.FromArgb(204, 42, 31, 69)),
                    Foreground = new SolidColorBrush(Color.FromRgb(245, 158, 11)),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(245, 158, 11)),
                    BorderThickness = new Thickness(2),
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(0, 284, 20, 0),
                    Cursor = Cursors.Hand
                };
                _leaderboardBtn.Template = CreateRoundButtonTemplate();
                _leaderboardBtn.Click += (s, e) => OpenLeaderboard();
                // At 500, the button sits under both overlays (1100), so an open overlay covers
                // it.
                System.Windows.Controls.Panel.SetZIndex(_leaderboardBtn, 500);
                MiniGamePagePanel?.Children.Add(_leaderboardBtn);
            }
            catch (Exception ex) { AppLogger.Warning("CreateLeaderboardButton failed: " + ex.Message, "GAME"); }
        }

        /// <summary>
        /// The top scores (👑 on the record) and the name the next score is saved under.
        /// </summary>
        private void OpenLeaderboard()
        {
            try
            {
                if (MiniGamePagePanel == null) return;
                // Each open rebuilds the overlay from the current board.
                if (_leaderboardOverlay != null)
                    try { MiniGamePagePanel.Children.Remove(_leaderboardOverlay); } catch { }

                var content = new StackPanel();
                content.Children.Add(new TextBlock
                {
                    Text = "🏅 جدول امتیازات",
                    FontSize = 24, FontWeight = FontWeights.Black,
                    Foreground = new SolidColorBrush(Color.FromRgb(245, 158, 11)),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 0, 0, 14)
                });

                // With an empty board, only this message is shown and the loop below runs zero
                // times.
                if (_leaderboard.Count == 0)
                    content.Children.Add(new TextBlock { Text = "هنوز امتیازی ثبت نشده است.", Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center });
                for (int i = 0; i < _leaderboard.Count; i++)
                {
                    var entry = _leaderboard[i];
                    content.Children.Add(new TextBlock
                    {
                        Text = $"{i + 1}. {entry.Name} — {entry.Score} — {entry.Date}{(entry.IsNewRecord ? " 👑" : "")}",
                        FontSize = 14,
                        Foreground = new SolidColorBrush(entry.IsNewRecord ? Color.FromRgb(251, 191, 36) : Color.FromRgb(226, 232, 240)),
                        Margin = new Thickness(0, 0, 0, 6)
                    });
                }

                content.Children.Add(new TextBlock { Text = "نام شما:", Foreground = Brushes.White, Margin = new Thickness(0, 12, 0, 4) });
                // MaxLength limits only what the user types; a longer name loaded from the file is
                // still shown in full.
                _playerNameBox = new TextBox { Text = _playerName, FontSize = 14, MaxLength = 24 };
                content.Children.Add(_playerNameBox);

                var closeBtn = new Button
                {
                    Content = "ذخیره و بستن",
                    Height = 40, FontSize = 14, FontWeight = FontWeights.Bold,
                    Background = new SolidColorBrush(Color.FromRgb(245, 158, 11)),
                    Foreground = Brushes.White, BorderThickness = new Thickness(0),
                    Margin = new Thickness(0, 12, 0, 0), Cursor = Cursors.Hand
                };
                closeBtn.Template = CreateRoundButtonTemplate();
                closeBtn.Click += (s, e) =>
                {
                    // A blank name keeps the previous one.
                    if (!string.IsNullOrWhiteSpace(_playerNameBox.Text))
                    {
                        // The trimmed name is saved to its file at once; scores already on the
                        // board keep the name they were added with.
                        _playerName = _playerNameBox.Text.Trim();
                        SavePlayerName();
                    }
                    if (_leaderboardOverlay != null) _leaderboardOverlay.Visibility = Visibility.Collapsed;
                };
                content.Children.Add(closeBtn);

                _leaderboardOverlay = new Border
                {
                    Background = new SolidColorBrush(Color.FromArgb(221, 0, 0, 0)),
                    Child = new Border
                    {
                        Width = 420,
                        Padding = new Thickness(24),
                        Background = new SolidColorBrush(Color.FromRgb(22, 17, 36)),
                        BorderBrush = new SolidColorBrush(Color.FromRgb(245, 158, 11)),
                        BorderThickness = new Thickness(2),
                        CornerRadius = new CornerRadius(20),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        Child = content
                    }
                };
                // Above the leaderboard button (500), like the gem shop.
                System.Windows.Controls.Panel.SetZIndex(_leaderboardOverlay, 1100);
                // Added last, after the content is built, so a failure earlier in the method
                // leaves no half-built overlay on the page.
                MiniGamePagePanel.Children.Add(_leaderboardOverlay);
            }
            catch (Exception ex) { AppLogger.Warning("OpenLeaderboard failed: " + ex.Message, "GAME"); }
        }
        #endregion
    }
}
