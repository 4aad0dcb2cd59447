/*
 * Builds a character picker from the registry's ordered configs, one card per hero, and keeps one
 * hero as the current choice in `_selected`, mirrored into the loaded player profile. Clicking an
 * unlocked card saves it to the profile and rebuilds every card, because selection styling is
 * fixed when a card is created. Locked cards stay clickable but only explain why they are locked.
 * The start button reports `_selected` through `CharacterChosen`, and the arena buttons write
 * their choice into the same profile object.
 */
using GalmeLin.APP.Services;
using GalmeLin.APP.Shahnameh.Models;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace GalmeLin.APP.Shahnameh
{
    public partial class ShahnamehCharacterSelect : UserControl
    {
        /// <summary>
        /// Raised only from the start button with the current `_selected` value; nothing happens
        /// when no handler is attached.
        /// </summary>
        public event Action<ShahnamehCharacter> CharacterChosen;

        /// <summary>
        /// One profile instance for the control's lifetime, so saves from hero picks and arena
        /// picks all write the same object.
        /// </summary>
        private readonly ShahnamehPlayerProfile _profile;
        private ShahnamehCharacter _selected;

        public ShahnamehCharacterSelect()
        {
            InitializeComponent();
            // The saved choice may be a hero that is no longer unlocked, so it is checked before
            // use and replaced with Arash if locked.
            _profile = ShahnamehPlayerProfile.Load();
            _selected = _profile.SelectedCharacter;
            if (!_profile.IsUnlocked(_selected))
                _selected = ShahnamehCharacter.Arash;

            Loaded += OnLoaded;
        }

        /// <summary>
        /// Cards and the header are filled here rather than in the constructor, once the XAML parts
        /// exist on screen.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            BuildCards();
            UpdateSelectedInfo();
            ProfileStatsText.Text = $"بردهای شما: {_profile.TotalWins}  |  رکورد: {_profile.HighScore}";
            AppLogger.Info($"[SHAHNAMEH] CharacterSelect loaded. Wins={_profile.TotalWins}", "GAME");
        }

        /// <summary>
        /// Clearing first lets this run again after every pick without duplicating cards; card
        /// order follows `AllOrdered`.
        /// </summary>
        private void BuildCards()
        {
            CardsPanel.Children.Clear();
            var all = ShahnamehCharacterRegistry.AllOrdered();
            foreach (var cfg in all)
            {
                var card = CreateCard(cfg);
                CardsPanel.Children.Add(card);
            }
        }

        private System.Windows.Controls.Border CreateCard(ShahnamehCharacterConfig cfg)
        {
            // Both flags are read once here, so a card keeps its look until the next `BuildCards`
            // creates a fresh one.
            var unlocked = _profile.IsUnlocked(cfg.Type);
            var isSelected = cfg.Type == _selected;

            // Unknown tiers fall through to the default colour, and the badge text below falls
            // through to an empty string.
            string tierColor = cfg.Tier switch
            {
                CharacterTier.Free => "#10B981",
                CharacterTier.Unlock => "#38BDF8",
                CharacterTier.Premium => "#FBBF24",
                CharacterTier.Event => "#8B5CF6",
                _ => "#94A3B8"
            };

            // Border and background combine three states: selected, unlocked but not selected, and
            // locked; locked cards are also dimmed by the opacity below.
            var borderColor = isSelected ? "#FBBF24" : (unlocked ? "#2A1F45" : "#1A1530");
            var borderWidth = isSelected ? 3 : 1;
            var bg = unlocked ? "#161124" : "#0D0A15";

            var card = new System.Windows.Controls.Border
            {
                Width = 170,
                Height = 240,
                Margin = new Thickness(6),
                CornerRadius = new CornerRadius(14),
                Background = new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString(bg)),
                BorderBrush = new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString(borderColor)),
                BorderThickness = new Thickness(borderWidth),
                Cursor = unlocked ? Cursors.Hand : Cursors.No,
                Opacity = unlocked ? 1 : 0.55,
                Tag = cfg.Type
            };

            if (isSelected)
                card.Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    BlurRadius = 20,
                    ShadowDepth = 0,
                    Opacity = 0.8,
                    Color = (System.Windows.Media.Color)ColorConverter.ConvertFromString("#FBBF24")
                };

            var grid = new Grid();
            // Row heights sum to 60+35+30+50+30+28 = 233, which fits inside the 240-high card even
            // with the 3-wide selected border (240 - 6 = 234).
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(60) });   // emoji
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(35) });   // name
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(30) });   // weapon
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(50) });   // stats
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(30) });   // tier
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(28) });   // selected mark

            // Emoji + tier badge (row 0)
            var emojiGrid = new Grid();
            var emoji = new TextBlock
            {
                Text = cfg.Emoji,
                FontSize = 38,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            emojiGrid.Children.Add(emoji);

            // Shares the emoji's grid cell and is pinned to the top-right corner, so it overlays
            // the emoji instead of taking its own row.
            var tierBadge = new System.Windows.Controls.Border
            {
                Background = new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString(tierColor)),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(5, 1, 5, 1),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                VerticalAlignment = System.Windows.VerticalAlignment.Top,
                Margin = new Thickness(0, 4, 4, 0)
            };
            tierBadge.Child = new TextBlock
            {
                Text = cfg.Tier switch
                {
                    CharacterTier.Free => "FREE",
                    CharacterTier.Unlock => "UNLOCK",
                    CharacterTier.Premium => "PRO",
                    CharacterTier.Event => "EVENT",
                    _ => ""
                },
                FontSize = 8,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(10, 7, 16))
            };
            emojiGrid.Children.Add(tierBadge);

            Grid.SetRow(emojiGrid, 0);
            grid.Children.Add(emojiGrid);

            // Name (row 1)
            var nameText = new TextBlock
            {
                Text = cfg.NameFa,
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(unlocked ? System.Windows.Media.Colors.White : System.Windows.Media.Color.FromRgb(124, 122, 138)),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            };
            Grid.SetRow(nameText, 1);
            grid.Children.Add(nameText);

            // Weapon (row 2)
            var weaponText = new TextBlock
            {
                Text = cfg.WeaponFa,
                FontSize = 10,
                Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(148, 163, 184)),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            };
            Grid.SetRow(weaponText, 2);
            grid.Children.Add(weaponText);

            // Stats (row 3)
            var statsPanel = new StackPanel();
            statsPanel.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            statsPanel.Children.Add(new TextBlock
            {
                Text = "سرعت: " + cfg.SpeedStars,
                FontSize = 9,
                Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(203, 213, 225)),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new Thickness(0, 2, 0, 0)
            });
            statsPanel.Children.Add(new TextBlock
            {
                Text = "دمیج: " + cfg.DamageStars,
                FontSize = 9,
                Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(203, 213, 225)),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new Thickness(0, 2, 0, 0)
            });
            Grid.SetRow(statsPanel, 3);
            grid.Children.Add(statsPanel);

            // Tier label (row 4)
            var tierText = new TextBlock
            {
                Text = unlocked ? cfg.TierLabel : "🔒 " + cfg.TierLabel,
                FontSize = 9,
                Foreground = new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString(tierColor)),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                FontWeight = FontWeights.SemiBold
            };
            Grid.SetRow(tierText, 4);
            grid.Children.Add(tierText);

            // Select mark (row 5)
            if (isSelected)
            {
                var markText = new TextBlock
                {
                    Text = "✓",
                    FontSize = 18,
                    FontWeight = FontWeights.Black,
                    Foreground = new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString("#FBBF24")),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center
                };
                Grid.SetRow(markText, 5);
                grid.Children.Add(markText);
            }

            card.Child = grid;

            // Attached to every card, locked ones included, so a locked card can still show its
            // lock message on click.
            card.MouseLeftButtonUp += (s, e) => OnCardClick(cfg);
            // Hover handlers go only on unlocked, unselected cards; `MouseLeave` restores exactly
            // the colours that case starts with, so it never overwrites a selected or locked look.
            if (unlocked && !isSelected)
            {
                card.MouseEnter += (s, e) =>
                {
                    card.BorderBrush = new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString("#8B5CF6"));
                    card.Background = new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString("#1F1735"));
                };
                card.MouseLeave += (s, e) =>
                {
                    card.BorderBrush = new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString("#2A1F45"));
                    card.Background = new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString("#161124"));
                };
            }

            return card;
        }

        private void OnCardClick(ShahnamehCharacterConfig cfg)
        {
            // For an Unlock-tier hero the message shows the win target beside the current total,
            // e.g. UnlockWins 10 and TotalWins 3 put both numbers in the text.
            if (!_profile.IsUnlocked(cfg.Type))
            {
                string msg = cfg.Tier switch
                {
                    CharacterTier.Unlock => $"این پهلوان بعد از {cfg.UnlockWins} برد باز می‌شود.\nشما {_profile.TotalWins} برد دارید.",
                    CharacterTier.Premium => "این پهلوان مخصوص اعضای Premium است.",
                    CharacterTier.Event => "این پهلوان فقط در رویدادها در دسترس است.",
                    _ => "این پهلوان قفل است."
                };
                System.Windows.MessageBox.Show(msg, "🔒 قفل", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Clicking the card that is already selected still saves and rebuilds, and the save
            // also stores whatever arena preference is held on `_profile`.
            _selected = cfg.Type;
            _profile.SelectedCharacter = cfg.Type;
            _profile.Save();
            // Cards are rebuilt instead of restyled, because the gold border, glow and check mark
            // are added only when a card is created.
            BuildCards();
            UpdateSelectedInfo();
            AppLogger.Info("[SHAHNAMEH] Selected: " + cfg.NameFa, "GAME");
        }

        private void UpdateSelectedInfo()
        {
            // Fills the header from the registry entry for `_selected`, which the constructor and
            // `OnCardClick` keep on an unlocked hero.
            var cfg = ShahnamehCharacterRegistry.Get(_selected);
            SelectedEmoji.Text = cfg.Emoji;
            SelectedName.Text = cfg.NameFa;
            SelectedQuote.Text = cfg.QuoteFa;
        }

        private void StartButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The registry lookup sits inside the try, so a failure there or in a
                // `CharacterChosen` handler is logged and shown instead of propagating.
                var cfg = ShahnamehCharacterRegistry.Get(_selected);
                AppLogger.Info("[SHAHNAMEH] Start clicked: " + cfg.NameFa, "GAME");
                CharacterChosen?.Invoke(_selected);
            }
            catch (Exception ex)
            {
                AppLogger.Error("[SHAHNAMEH] Start click failed: " + ex.Message, "GAME", ex);
                System.Windows.MessageBox.Show("خطا: " + ex.Message, "خطا", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ArenaButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not System.Windows.Controls.Button btn) return;
            // A missing tag, or any tag not listed below, selects Damavand.
            var tag = btn.Tag?.ToString() ?? "Damavand";
            ArenaType chosen = tag switch
            {
                "SimorghNest" => ArenaType.SimorghNest,
                "Persepolis" => ArenaType.Persepolis,
                "ZahhakCastle" => ArenaType.ZahhakCastle,
                _ => ArenaType.Damavand
            };
            // Saved through _profile, so a later hero pick keeps this arena.
            _profile.ArenaPreference = chosen;
            _profile.Save();
            UpdateArenaPickerVisual(chosen);
        }

        /// <summary>
        /// The chosen arena gets a gold border of 3, and each other listed button a purple border
        /// of 2; any button that is null is skipped.
        /// </summary>
        private void UpdateArenaPickerVisual(ArenaType selected)
        {
            var buttons = new[]
            {
                (ArenaDamavandBtn,   ArenaType.Damavand),
                (ArenaSimorghBtn,    ArenaType.SimorghNest),
                (ArenaPersepolisBtn, ArenaType.Persepolis),
                (ArenaZahhakBtn,     ArenaType.ZahhakCastle),
            };
            foreach (var (btn, arena) in buttons)
            {
                if (btn == null) continue;
                var isSel = arena == selected;
                btn.BorderBrush = new SolidColorBrush(isSel
                    ? System.Windows.Media.Color.FromRgb(251, 191, 36)    // Gold
                    : System.Windows.Media.Color.FromRgb(139, 92, 246));  // Purple
                btn.BorderThickness = new Thickness(isSel ? 3 : 2);
            }
        }

        protected override void OnInitialized(EventArgs e)
        {
            // Loads its own profile instance instead of using `_profile`; if loading or styling
            // throws, the arena buttons keep their XAML look.
            base.OnInitialized(e);
            // Initial picker state
            try
            {
                var p = ShahnamehPlayerProfile.Load();
                UpdateArenaPickerVisual(p.ArenaPreference);
            }
            catch { }
        }
    }
}
