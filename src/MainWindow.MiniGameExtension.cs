/*
 * Builds and runs the mini-game's upgrade shop: four gold-bought upgrades, a prestige level that
 * earns gems, and the stats derived from them. Upgrade levels, gems and prestige level are kept in
 * plain key=value text files under the user's local application data folder, loaded with
 * LoadUpgrades and LoadGems and rewritten in full after each change. The shop overlay is built
 * lazily the first time OpenShop runs, and later opens only toggle its visibility. UpdateShopUI
 * re-reads the shared gold, gem, level and prestige fields and refreshes every label and button,
 * so it runs after each purchase and each open. The GetEffective* methods combine the upgrade
 * levels, the prestige multiplier and gem flags into the values gameplay uses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using GalmeLin.APP.Services;

namespace GalmeLin.APP;

public partial class MainWindow
{
    /// <summary>Round button template: a rounded border bound to the button's brushes, with centered content.</summary>
    private ControlTemplate CreateRoundButtonTemplate()
    {
        // Builds the template in code with FrameworkElementFactory, so any button can share the
        // round look. Because it replaces the default Button template, the buttons using it show
        // no built-in hover or pressed visuals.
        var template = new ControlTemplate(typeof(Button));

        // Root: Border with CornerRadius=28
        var root = new FrameworkElementFactory(typeof(Border));
        // A radius of 28 is half the 56-pixel shop button, which makes that button a circle.
        root.SetValue(Border.CornerRadiusProperty, new CornerRadius(28));
        // TemplateBinding makes the border take each button's own Background, BorderBrush and
        // BorderThickness, so UpdateShopUI can recolor a buy button by setting its Background.
        root.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        root.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        root.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));

        // ContentPresenter centered
        var contentPresenter = new FrameworkElementFactory(typeof(ContentPresenter));
        contentPresenter.SetValue(ContentPresenter.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
        contentPresenter.SetValue(ContentPresenter.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
        root.AppendChild(contentPresenter);

        template.VisualTree = root;
        return template;
    }

    /// <summary>
    /// Refreshes the main gold-and-gem label. The null check lets it run before that label is
    /// created.
    /// </summary>
    private void UpdateGoldDisplay()
    {
        if (_goldDisplayText != null)
        {
            _goldDisplayText.Text = $"💰 {_totalGold}  💎 {_totalGems}";
        }
    }

    // ========== SAVE/LOAD UPGRADES ==========
    private string GetUpgradesFilePath()
    {
        // Both file paths resolve to the same folder. The folder is created here when missing, so
        // callers can write to the returned path straight away.
        var dir = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GalmeLin", "Data");
        if (!System.IO.Directory.Exists(dir))
            System.IO.Directory.CreateDirectory(dir);
        return System.IO.Path.Combine(dir, "minigame_upgrades.txt");
    }

    /// <summary>
    /// Reads lines of the form Key=Value. A line whose value is not an integer, or which splits
    /// into anything other than two parts (for example a second '='), is skipped. Unknown keys are
    /// ignored. Keys absent from the file leave their field unchanged, and a missing file leaves
    /// every field at its current value.
    /// </summary>
    private void LoadUpgrades()
    {
        try
        {
            var path = GetUpgradesFilePath();
            if (!System.IO.File.Exists(path)) return;

            var lines = System.IO.File.ReadAllLines(path);
            foreach (var line in lines)
            {
                var parts = line.Split('=');
                if (parts.Length != 2) continue;
                // Values are stored as read, with no range check. A level above 5 later counts as
                // maxed, and a negative level is priced as level 0 by GetUpgradeCost.
                if (!int.TryParse(parts[1].Trim(), out var val)) continue;

                switch (parts[0].Trim())
                {
                    case "ArrowSpeed":
                        _upgradeArrowSpeedLevel = val;
                        break;
                    case "Accuracy":
                        _upgradeAccuracyLevel = val;
                        break;
                    case "ScoreMult":
                        _upgradeScoreMultLevel = val;
                        break;
                    case "ComboStability":
                        _upgradeComboStabilityLevel = val;
                        break;
                }
            }
        }
        catch (Exception ex)
        {
            // Any read failure is logged and swallowed, so the game goes on with whatever levels
            // were set before the failure.
            AppLogger.Warning($"Could not load upgrades: {ex.Message}", "GAME");
        }
    }

    private void SaveUpgrades()
    {
        try
        {
            // The whole file is rewritten with all four levels each time, so the key names here
            // must match the cases in LoadUpgrades.
            var lines = new[]
            {
                $"ArrowSpeed={_upgradeArrowSpeedLevel}",
                $"Accuracy={_upgradeAccuracyLevel}",
                $"ScoreMult={_upgradeScoreMultLevel}",
                $"ComboStability={_upgradeComboStabilityLevel}"
            };

            System.IO.File.WriteAllLines(GetUpgradesFilePath(), lines);
        }
        catch (Exception ex)
        {
            AppLogger.Warning($"Could not save upgrades: {ex.Message}", "GAME");
        }
    }

    // ========== UPGRADE LOGIC ==========
    private int GetUpgradeCost(int upgradeIndex, int currentLevel)
    {
        // Index 0 to 3 picks the upgrade's base cost, and the level doubles it each step. For
        // example, upgrade 2 at level 3 costs 20 × 8 = 160 gold. Fully buying one upgrade costs 31
        // times its base, which is 310 gold for upgrade 0.
        int[] baseCosts = { 10, 15, 20, 25 };
        int[] multipliers = { 1, 2, 4, 8, 16 };

        // A negative level, which can come from the file, is priced as level 0.
        if (currentLevel < 0) currentLevel = 0;
        // 99999 marks a maxed upgrade. UpdateShopUI and BuyUpgrade check for level 5 before
        // pricing, so this value is not shown to the player.
        if (currentLevel >= 5) return 99999;

        return baseCosts[upgradeIndex] * multipliers[currentLevel];
    }

    /// <summary>
    /// The index order 0 to 3 (arrow speed, accuracy, score multiplier, combo stability) must match
    /// the rows built in CreateShopOverlay, GetUpgradeCost's base costs and IncrementUpgrade. Any
    /// other index reads as level 0.
    /// </summary>
    private int GetUpgradeLevel(int upgradeIndex)
    {
        return upgradeIndex switch
        {
            0 => _upgradeArrowSpeedLevel,
            1 => _upgradeAccuracyLevel,
            2 => _upgradeScoreMultLevel,
            3 => _upgradeComboStabilityLevel,
            _ => 0
        };
    }

    /// <summary>
    /// Raises a level by one with no upper bound. BuyUpgrade guards against going past 5.
    /// </summary>
    private void IncrementUpgrade(int upgradeIndex)
    {
        switch (upgradeIndex)
        {
            case 0: _upgradeArrowSpeedLevel++; break;
            case 1: _upgradeAccuracyLevel++; break;
            case 2: _upgradeScoreMultLevel++; break;
            case 3: _upgradeComboStabilityLevel++; break;
        }
    }

    // ========== SHOP UI ==========
    private void CreateShopButton()
    {
        // Returns without effect when the mini-game panel is missing. Failures are logged, not
        // thrown.
        try
        {
            if (MiniGamePagePanel == null)
            {
                return;
            }

            // Remove existing if present
            if (_shopButton != null)
            {
                // Removes any earlier button first, so calling this again replaces the button
                // instead of stacking duplicates.
                try { MiniGamePagePanel?.Children.Remove(_shopButton); } catch { }
            }

            _shopButton = new Button
            {
                Content = "🛒",
                Width = 56,
                Height = 56,
                FontSize = 22,
                Background = new SolidColorBrush(Color.FromArgb(204, 42, 31, 69)), // rgba(42,31,69,0.8)
                Foreground = new SolidColorBrush(Color.FromRgb(251, 191, 36)),    // #FBBF24
                BorderBrush = new SolidColorBrush(Color.FromRgb(251, 191, 36)),   // #FBBF24
                BorderThickness = new Thickness(2),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                VerticalAlignment = System.Windows.VerticalAlignment.Top,
                Margin = new Thickness(0, 80, 20, 0),
                Cursor = Cursors.Hand
            };

            _shopButton.Template = CreateRoundButtonTemplate();

            _shopButton.Click += (s, e) => OpenShop();

            // Z-index 500 is below the overlay's 1000, so the open shop covers this button.
            Panel.SetZIndex(_shopButton, 500);
            MiniGamePagePanel?.Children.Add(_shopButton);
        }
        catch (Exception ex)
        {
            AppLogger.Warning($"CreateShopButton failed: {ex.Message}", "GAME");
        }
    }

    private void CreateShopOverlay()
    {
        try
        {
            // The shop is built only once, and later calls do nothing while _shopOverlay exists.
            // It starts collapsed, and OpenShop shows it.
            if (MiniGamePagePanel == null || _shopOverlay != null)
                return;

            _shopOverlay = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(221, 0, 0, 0)), // rgba(0,0,0,0.87)
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                VerticalAlignment = System.Windows.VerticalAlignment.Stretch,
                Visibility = Visibility.Collapsed
            };
            Panel.SetZIndex(_shopOverlay, 1000);

            var shopCard = new Border
            {
                Width = 480,
                Padding = new Thickness(24),
                Background = new SolidColorBrush(Color.FromRgb(22, 17, 36)),  // #161124
                BorderBrush = new SolidColorBrush(Color.FromRgb(251, 191, 36)), // #FBBF24
                BorderThickness = new Thickness(2),
                CornerRadius = new CornerRadius(20),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Effect = new DropShadowEffect
                {
                    BlurRadius = 40,
                    ShadowDepth = 0,
                    Opacity = 0.9,
                    Color = Color.FromRgb(251, 191, 36)
                }
            };

            // ===== Header: Shop title + Gold display =====
            var shopContent = new StackPanel();
            
            var titleRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
            titleRow.Children.Add(new TextBlock
            {
                Text = "🛒 فروشگاه آرش",
                FontSize = 26,
                FontWeight = System.Windows.FontWeights.Black,
                Foreground = new SolidColorBrush(Color.FromRgb(251, 191, 36)), // #FBBF24
            });
            shopContent.Children.Add(titleRow);

            // This first text shows gold only. UpdateShopUI, called at the end of this method,
            // replaces it with gold and gems.
            _shopGoldText = new TextBlock
            {
                Text = $"💰 طلا: {_totalGold}",
                FontSize = 16,
                FontWeight = System.Windows.FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(16, 185, 129)), // #10B981
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new Thickness(0, 8, 0, 20)
            };
            shopContent.Children.Add(_shopGoldText);

            // Separator
            var sep1 = new Border { Height = 1, Background = new SolidColorBrush(Color.FromRgb(75, 85, 99)), Margin = new Thickness(0, 0, 0, 16) };
            shopContent.Children.Add(sep1);

            // ===== Upgrades Section =====
            var upgradeData = new[]
            {
                ("⚡", "سرعت کمان", "+5% سرعت هر سطح"),
                ("🎯", "دقت", "Critical راحت\u200Cتر"),
                ("💎", "ضریب امتیاز", "+10% امتیاز هر سطح"),
                ("🔥", "Combo پایدار", "+0.5s Combo هر سطح"),
            };

            _upgradeLevelTexts = new TextBlock[4];
            _upgradeCostTexts = new TextBlock[4];
            _upgradeBuyButtons = new Button[4];

            for (int i = 0; i < 4; i++)
            {
                var (icon, name, desc) = upgradeData[i];
                // The copy is needed because a C# for-loop variable is shared across iterations.
                // Capturing i would make every buy button call BuyUpgrade(4) once the loop ends.
                var upIdx = i; // capture

                var upBorder = new Border
                {
                    Background = new SolidColorBrush(Color.FromArgb(51, 42, 31, 69)), // rgba(42,31,69,0.2)
                    CornerRadius = new CornerRadius(12),
                    Padding = new Thickness(12),
                    Margin = new Thickness(0, 0, 0, 10)
                };

                var upGrid = new Grid();
                upGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                upGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                // Left: icon + name + level
                var leftStack = new StackPanel();
                leftStack.Children.Add(new TextBlock
                {
                    Text = $"{icon} {name}",
                    FontSize = 16,
                    FontWeight = System.Windows.FontWeights.Bold,
                    Foreground = new SolidColorBrush(Color.FromRgb(251, 191, 36))
                });
                leftStack.Children.Add(new TextBlock
                {
                    Text = desc,
                    FontSize = 11,
                    Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184)),
                    Margin = new Thickness(0, 2, 0, 0)
                });
                // The placeholder level and the empty cost text below are filled in by
                // UpdateShopUI once the card is built.
                _upgradeLevelTexts[i] = new TextBlock
                {
                    Text = "سطح: 0/5",
                    FontSize = 12,
                    FontWeight = System.Windows.FontWeights.Bold,
                    Foreground = new SolidColorBrush(Color.FromRgb(56, 189, 248)), // #38BDF8
                    Margin = new Thickness(0, 4, 0, 0)
                };
                leftStack.Children.Add(_upgradeLevelTexts[i]);
                Grid.SetColumn(leftStack, 0);
                upGrid.Children.Add(leftStack);

                // Right: cost + buy
                var rightStack = new StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center };
                _upgradeCostTexts[i] = new TextBlock
                {
                    Text = "",
                    FontSize = 11,
                    FontWeight = System.Windows.FontWeights.Bold,
                    Foreground = new SolidColorBrush(Color.FromRgb(251, 191, 36)),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                    Margin = new Thickness(0, 0, 0, 4)
                };
                rightStack.Children.Add(_upgradeCostTexts[i]);

                _upgradeBuyButtons[i] = new Button
                {
                    Content = "خرید",
                    Width = 80,
                    Height = 36,
                    FontSize = 13,
                    FontWeight = System.Windows.FontWeights.Bold,
                    Background = new SolidColorBrush(Color.FromRgb(16, 185, 129)),
                    Foreground = System.Windows.Media.Brushes.White,
                    BorderThickness = new Thickness(0),
                    Cursor = Cursors.Hand
                };

                _upgradeBuyButtons[i].Template = CreateRoundButtonTemplate();

                // Each button is bound to its own row's upgrade index through upIdx.
                _upgradeBuyButtons[i].Click += (s, e) => BuyUpgrade(upIdx);
                rightStack.Children.Add(_upgradeBuyButtons[i]);

                Grid.SetColumn(rightStack, 1);
                upGrid.Children.Add(rightStack);

                upBorder.Child = upGrid;
                shopContent.Children.Add(upBorder);
            }

            // ===== Prestige Section =====
            var sep2 = new Border { Height = 2, Background = new SolidColorBrush(Color.FromRgb(251, 191, 36)), Margin = new Thickness(0, 16, 0, 12) };
            shopContent.Children.Add(sep2);

            var prestigeTitle = new TextBlock
            {
                Text = "👑 تجدید قوا",
                FontSize = 20,
                FontWeight = System.Windows.FontWeights.Black,
                Foreground = new SolidColorBrush(Color.FromRgb(251, 191, 36)),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 6)
            };
            shopContent.Children.Add(prestigeTitle);

            // The prestige text and button start empty, and UpdateShopUI fills them with the
            // current level and gem reward.
            _prestigeInfoText = new TextBlock
            {
                Text = "",
                FontSize = 12,
                Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184)),
                TextAlignment = System.Windows.TextAlignment.Center,
                Margin = new Thickness(0, 0, 0, 10)
            };
            shopContent.Children.Add(_prestigeInfoText);

            _prestigeBtn = new Button
            {
                Content = "",
                Height = 44,
                FontSize = 14,
                FontWeight = System.Windows.FontWeights.Bold,
                Background = new SolidColorBrush(Color.FromRgb(245, 158, 11)), // #F59E0B
                Foreground = new SolidColorBrush(Color.FromRgb(10, 7, 16)),   // #0A0710 dark text
                BorderThickness = new Thickness(0),
                Margin = new Thickness(0, 0, 0, 10),
                Cursor = Cursors.Hand
            };
            _prestigeBtn.Template = CreateRoundButtonTemplate();
            // Prestige is handled by DoPrestige. UpdateShopUI only shows the reward it would
            // grant.
            _prestigeBtn.Click += (s, e) => DoPrestige();
            shopContent.Children.Add(_prestigeBtn);

            // Close button
            var closeBtn = new Button
            {
                Content = "بستن",
                Height = 44,
                FontSize = 15,
                FontWeight = System.Windows.FontWeights.Bold,
                Background = new SolidColorBrush(Color.FromRgb(239, 68, 68)), // #EF4444
                Foreground = System.Windows.Media.Brushes.White,
                BorderThickness = new Thickness(0),
                Margin = new Thickness(0, 10, 0, 0),
                Cursor = Cursors.Hand
            };
            closeBtn.Template = CreateRoundButtonTemplate();
            // Closing only collapses the overlay, so its controls and field references stay in
            // place for the next open.
            closeBtn.Click += (s, e) => CloseShop();
            shopContent.Children.Add(closeBtn);

            shopCard.Child = shopContent;
            _shopOverlay.Child = shopCard;
            MiniGamePagePanel?.Children.Add(_shopOverlay);

            // Fills in levels, costs, button states and prestige text right after building, so the
            // first view is current.
            UpdateShopUI();
        }
        catch (Exception ex)
        {
            AppLogger.Warning($"CreateShopOverlay failed: {ex.Message}", "GAME");
        }
    }

    private void OpenShop()
    {
        // If building fails or the panel is missing, _shopOverlay stays null and nothing is shown.
        if (_shopOverlay == null) CreateShopOverlay();
        if (_shopOverlay != null)
            _shopOverlay.Visibility = Visibility.Visible;
        // Refreshes on every open, since gold and gems may have changed while the shop was hidden.
        UpdateShopUI();
    }

    private void CloseShop()
    {
        if (_shopOverlay != null)
            _shopOverlay.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Each part is null-checked, so this can run before or without the overlay. Any exception is
    /// swallowed, which leaves the labels as they were.
    /// </summary>
    private void UpdateShopUI()
    {
        try
        {
            if (_shopGoldText != null)
            {
                _shopGoldText.Text = $"💰 طلا: {_totalGold}   💎 گوهر: {_totalGems}";
            }

            if (_prestigeInfoText != null)
            {
                // For example, at prestige level 2 this shows a +20% multiplier and a reward of 3
                // gems.
                int gemsNow = GetGemsEarnedForPrestige();
                _prestigeInfoText.Text = $"سطح: {_prestigeLevel}  |  ضریب: +{_prestigeLevel * 10}%  |  گوهر بعدی: +{gemsNow}";
            }
            if (_prestigeBtn != null)
            {
                int gemsNow = GetGemsEarnedForPrestige();
                _prestigeBtn.Content = $"👑 تجدید قوا (+{gemsNow} گوهر)";
            }

            if (_upgradeLevelTexts == null || _upgradeCostTexts == null || _upgradeBuyButtons == null)
                return;

            for (int i = 0; i < 4; i++)
            {
                int level = GetUpgradeLevel(i);

                // Levels of 5 or above, including larger values loaded from the file, show as
                // maxed with a disabled check-mark button.
                if (level >= 5)
                {
                    _upgradeLevelTexts[i].Text = "سطح: 5/5 (حداکثر)";
                    _upgradeCostTexts[i].Text = "";
                    _upgradeBuyButtons[i].Content = "✓";
                    _upgradeBuyButtons[i].IsEnabled = false;
                    _upgradeBuyButtons[i].Background = new SolidColorBrush(Color.FromRgb(75, 85, 99)); // #4B5563
                }
                else
                {
                    int cost = GetUpgradeCost(i, level);
                    _upgradeLevelTexts[i].Text = $"سطح: {level}/5";
                    _upgradeCostTexts[i].Text = $"💰 {cost}";

                    // The button is enabled only when the player holds enough gold. BuyUpgrade
                    // still checks gold itself, because the UI can be stale.
                    bool canAfford = _totalGold >= cost;
                    _upgradeBuyButtons[i].IsEnabled = canAfford;
                    _upgradeBuyButtons[i].Background = canAfford
                        ? new SolidColorBrush(Color.FromRgb(16, 185, 129))   // #10B981 green
                        : new SolidColorBrush(Color.FromRgb(75, 85, 99));      // #4B5563 gray
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Purchase order: check max level, check gold, deduct, play sound, raise the level, check
    /// achievements, save both files, then refresh both displays.
    /// </summary>
    private void BuyUpgrade(int upgradeIndex)
    {
        try
        {
            int level = GetUpgradeLevel(upgradeIndex);
            // Maxed upgrades are ignored without any message.
            if (level >= 5) return;

            int cost = GetUpgradeCost(upgradeIndex, level);
            if (_totalGold < cost)
            {
                if (_shopGoldText != null)
                    _shopGoldText.Text = $"💰 طلا: {_totalGold}  ❌ طلا کافی نیست!";
                return;
            }

            _totalGold -= cost;
            // A failing sound never blocks the purchase.
            try { GameSoundService.Play(GameSoundType.HitGolden); } catch { }

            IncrementUpgrade(upgradeIndex);
            
            // Achievement: Silver Archer (any upgrade reached Lv3)
            CheckAchievementsOnUpgrade();
            
            // Gold and upgrades are saved to separate files, one after the other. If the second
            // write fails, it is logged by SaveUpgrades and the gold deduction is still saved.
            SaveGold();
            SaveUpgrades();
            UpdateGoldDisplay();
            UpdateShopUI();

            // The level logged is read after the increment, so it shows the new level.
            AppLogger.Info($"[MiniGame] Bought upgrade {upgradeIndex} level {GetUpgradeLevel(upgradeIndex)} for {cost} gold", "GAME");
        }
        catch (Exception ex)
        {
            AppLogger.Warning($"BuyUpgrade failed: {ex.Message}", "GAME");
        }
    }

    // ========== EFFECTIVE STATS ==========
    private double GetEffectiveArrowSpeedMultiplier()
    {
        // The factors multiply. At arrow speed level 5, prestige level 2 and the double-speed gem
        // flag, the result is base × 1.25 × 1.2 × 2 = base × 3.0.
        double baseSpeed = ArrowSpeedMultiplier; // Current default
        double upgradeBonus = 1.0 + (_upgradeArrowSpeedLevel * 0.05);
        double prestigeBonus = GetPrestigeMultiplier();
        double gemBonus = _gemUpgDoubleSpeed ? 2.0 : 1.0;
        return baseSpeed * upgradeBonus * prestigeBonus * gemBonus;
    }

    private double GetEffectiveCriticalChance()
    {
        // The gem flag returns 30% at once, skipping the accuracy and prestige math.
        if (_gemUpgCrit30) return 0.30; // Gem upgrade overrides
        // Each accuracy level adds 2 points before prestige scales the total. With a base chance
        // of 0.10, accuracy level 3 and prestige level 2, this gives 0.16 × 1.2 = 0.192. The Min
        // keeps any mix of levels at or below 0.30.
        double baseCrit = CriticalChance + (_upgradeAccuracyLevel * 0.02);
        baseCrit *= GetPrestigeMultiplier();
        return Math.Min(0.30, baseCrit); // Cap at 30%
    }

    private int GetEffectiveScore(int baseScore)
    {
        // The bonus is truncated to an int before it is added, so small scores may gain nothing.
        // For example, base 7 at level 1 gives 7 + (int)0.7 = 7. Base 50 at level 3 gives 65, and
        // prestige level 2 then makes (int)(65 × 1.2) = 78.
        int score = baseScore + (int)(baseScore * _upgradeScoreMultLevel * 0.10); // 10% per level
        return (int)(score * GetPrestigeMultiplier());
    }

    private int GetEffectiveComboTimeoutMs()
    {
        int baseTimeout = ComboTimeoutMs; // 2500
        // For example, stability level 2 and prestige level 1 give (base + 1000) × 1.1
        // milliseconds, truncated to an int.
        int upgradeBonus = _upgradeComboStabilityLevel * 500; // +0.5s per level
        return (int)((baseTimeout + upgradeBonus) * GetPrestigeMultiplier()); // Prestige adds % extra
    }

    // ========== PRESTIGE & GEMS ==========
    private string GetGemsFilePath()
    {
        // Uses the same folder as the upgrades file, but a separate file, so gems and prestige
        // load and save on their own.
        var dir = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GalmeLin", "Data");
        if (!System.IO.Directory.Exists(dir))
            System.IO.Directory.CreateDirectory(dir);
        return System.IO.Path.Combine(dir, "minigame_gems.txt");
    }

    /// <summary>
    /// Same Key=Value rules as LoadUpgrades: bad lines and unknown keys are skipped, and missing
    /// keys leave the current gem and prestige values as they are.
    /// </summary>
    private void LoadGems()
    {
        try
        {
            var path = GetGemsFilePath();
            if (!System.IO.File.Exists(path)) return;

            var lines = System.IO.File.ReadAllLines(path);
            foreach (var line in lines)
            {
                var parts = line.Split('=');
                if (parts.Length != 2) continue;
                if (!int.TryParse(parts[1].Trim(), out var val)) continue;

                switch (parts[0].Trim())
                {
                    case "Gems":
                        _totalGems = val;
                        break;
                    case "Prestige":
                        _prestigeLevel = val;
                        break;
                }
            }
        }
        catch (Exception ex)
        {
            AppLogger.Warning($"Could not load gems: {ex.Message}", "GAME");
        }
    }

    private void SaveGems()
    {
        try
        {
            // The key names written here must match the cases in LoadGems.
            var lines = new[]
            {
                $"Gems={_totalGems}",
                $"Prestige={_prestigeLevel}"
            };
            System.IO.File.WriteAllLines(GetGemsFilePath(), lines);
        }
        catch (Exception ex)
        {
            AppLogger.Warning($"Could not save gems: {ex.Message}", "GAME");
        }
    }

    /// <summary>
    /// Shown in the shop as the reward for the next prestige. For example, at prestige level 0 it
    /// shows 1 gem, and at level 4 it shows 5.
    /// </summary>
    private int GetGemsEarnedForPrestige()
    {
        // Simple formula: Prestige level + 1 gems (starts at 1, then 2, then 3...)
        return _prestigeLevel + 1;
    }

    /// <summary>
    /// Applied by every GetEffective* method and by score. For example, prestige level 3 gives 1.3,
    /// so it scales speed, critical chance, score and combo time by 30%.
    /// </summary>
    private double GetPrestigeMultiplier()
    {
        return 1.0 + (_prestigeLevel * 0.10); // +10% per prestige level
    }
}
