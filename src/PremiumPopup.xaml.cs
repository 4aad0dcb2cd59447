/*
 * Shows the user's current subscription state, with a locked or unlocked row for each item in a
 * fixed list of premium features. All content is read from SubscriptionManager.Current and fully
 * rebuilt by LoadData, once when the window loads and again whenever SubscriptionManager raises
 * SubscriptionChanged. The static event handler is detached when the window closes. The buttons
 * close the window, open a modal redeem dialog owned by this window, or show an informational
 * message.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GalmeLin.APP.Services;

namespace GalmeLin.APP
{
    public partial class PremiumPopup : Window
    {
        public PremiumPopup()
        {
            InitializeComponent();
            // The first render waits for Loaded; later refreshes come only through the
            // subscription event below.
            Loaded += (_, _) => LoadData();

            // SubscriptionChanged is static, so the manager holds a reference to this window until
            // the Closed handler unsubscribes. Without that, closed windows would stay alive and
            // keep rebuilding on every change.
            SubscriptionManager.SubscriptionChanged += OnSubscriptionChanged;
            Closed += (_, _) => SubscriptionManager.SubscriptionChanged -= OnSubscriptionChanged;
        }

        /// <summary>
        /// The event may be raised off the UI thread, and LoadData touches WPF elements, which only
        /// the dispatcher thread may access. BeginInvoke queues the refresh asynchronously. The
        /// event payload is ignored because LoadData re-reads SubscriptionManager.Current.
        /// </summary>
        private void OnSubscriptionChanged(Services.SubscriptionInfoDto _)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(LoadData));
                return;
            }
            LoadData();
        }

        /// <summary>
        /// Can safely run many times: every text, brush and visibility is reassigned, and
        /// FeaturesPanel is cleared before its rows are rebuilt.
        /// </summary>
        private void LoadData()
        {
            // Current is used without a null check, so it must be set whenever this runs.
            var info = SubscriptionManager.Current;

            // ─── هدر ─────────────────────────────────────────
            if (info.IsPremium)
            {
                HeaderTitle.Text = "👑 اشتراک Premium";
                HeaderSubtitle.Text = "شما به امکانات ویژه دسترسی دارید";
            }
            else
            {
                HeaderTitle.Text = "ارتقا به Premium";
                HeaderSubtitle.Text = "امکانات بیشتری باز کنید";
            }

            // ─── وضعیت ───────────────────────────────────────
            TierBadge.Text = info.Tier;
            TierBadge.Foreground = info.IsPremium
                ? new SolidColorBrush(Color.FromRgb(251, 191, 36))  // gold
                : new SolidColorBrush(Color.FromRgb(148, 163, 184)); // gray

            // The badge text comes from StatusDisplayName, but its colour is chosen from the raw
            // info.Status string, so any status other than the three listed falls to gray.
            StatusBadge.Text = "• " + SubscriptionManager.StatusDisplayName;
            StatusBadge.Foreground = info.Status switch
            {
                "Active" => new SolidColorBrush(Color.FromRgb(16, 185, 129)),    // green
                "Grace" => new SolidColorBrush(Color.FromRgb(251, 191, 36)),     // yellow
                "Cancelled" => new SolidColorBrush(Color.FromRgb(239, 68, 68)),  // red
                _ => new SolidColorBrush(Color.FromRgb(148, 163, 184)),          // gray
            };

            // The branches are checked in order. The countdown appears only when the user is
            // premium and Active. Any other status that is neither Grace nor Cancelled reaches the
            // final branch and shows the Free text.
            if (info.IsPremium && info.Status == "Active")
            {
                DaysRemainingText.Text = $"⏱ {info.DaysRemaining} روز باقی‌مانده (تا {info.EndDate:yyyy/MM/dd})";
                DaysRemainingText.Foreground = new SolidColorBrush(Color.FromRgb(110, 231, 183));
                // The bar value is capped at 30. For example, 45 days remaining gives 30 and 12
                // gives 12. Values at or below 30 pass through unchanged.
                UsageBar.Value = Math.Min(30, info.DaysRemaining);
                UsageBar.Visibility = Visibility.Visible;
            }
            else if (info.Status == "Grace")
            {
                DaysRemainingText.Text = "⏱ دوره تنفس — اشتراک شما منقضی شده";
                DaysRemainingText.Foreground = new SolidColorBrush(Color.FromRgb(251, 191, 36));
                UsageBar.Visibility = Visibility.Collapsed;
            }
            else if (info.Status == "Cancelled")
            {
                DaysRemainingText.Text = "این اشتراک لغو شده است";
                DaysRemainingText.Foreground = new SolidColorBrush(Color.FromRgb(239, 68, 68));
                UsageBar.Visibility = Visibility.Collapsed;
            }
            else
            {
                DaysRemainingText.Text = "اشتراک Free — برخی امکانات قفل هستند";
                DaysRemainingText.Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184));
                UsageBar.Visibility = Visibility.Collapsed;
            }

            // ─── فهرست Features ──────────────────────────────
            FeaturesPanel.Children.Clear();

            // هدر بخش
            var sectionHeader = new TextBlock
            {
                Text = info.IsPremium ? "امکانات فعال شما" : "امکانات Premium (قفل)",
                FontSize = 13,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(196, 181, 253)),
                Margin = new Thickness(0, 0, 0, 10),
            };
            // Added before the loop, so the section header stays the first child above the feature
            // rows.
            FeaturesPanel.Children.Add(sectionHeader);

            // لیست features
            var premiumFeatures = new[]
            {
                "room.create.unlimited",
                "friend.limit.500",
                "voice.hd",
                "chat.private.unlimited",
                "minigame.skins.all",
                "minigame.ghost",
                "minigame.endless",
                "minigame.bossrush",
                "ads.hidden",
                "badge.premium",
                "support.priority",
                "tournament.create",
                "invite.custom",
                "profile.avatar",
                "profile.banner",
                "profile.customcolor",
                "multi.device.3",
            };

            // Each of the 17 keys gets one row, in array order. A row is unlocked only if the user
            // is premium and info.Features contains that exact key, so a non-premium user sees
            // every row locked. Keys in info.Features that are not in this array get no row.
            foreach (var feature in premiumFeatures)
            {
                bool unlocked = info.IsPremium && info.Features.Contains(feature);
                FeaturesPanel.Children.Add(BuildFeatureRow(feature, unlocked));
            }
        }

        /// <summary>
        /// Builds one feature row: a rounded border around a three-column grid holding the status
        /// icon, the display name and the category icon. The unlocked flag picks the icon, text
        /// colour and tints. Green or red is used at alpha 30 for the background and alpha 80 for
        /// the border.
        /// </summary>
        private Border BuildFeatureRow(string featureKey, bool unlocked)
        {
            var border = new Border
            {
                Padding = new Thickness(12, 10, 12, 10),
                Margin = new Thickness(0, 0, 0, 6),
                CornerRadius = new CornerRadius(10),
            };

            // رنگ بکگراند
            border.Background = unlocked
                ? new SolidColorBrush(Color.FromArgb(30, 16, 185, 129))   // green tint
                : new SolidColorBrush(Color.FromArgb(30, 239, 68, 68));   // red tint

            border.BorderBrush = unlocked
                ? new SolidColorBrush(Color.FromArgb(80, 16, 185, 129))
                : new SolidColorBrush(Color.FromArgb(80, 239, 68, 68));
            border.BorderThickness = new Thickness(1);

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); // آیکون
            // The star column takes whatever width the two auto columns leave, so the category
            // icon stays at the right edge.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); // نام
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); // آیکون جنبی

            // آیکون قفل/تیک
            var lockIcon = new TextBlock
            {
                Text = unlocked ? "✅" : "🔒",
                FontSize = 16,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0),
            };
            Grid.SetColumn(lockIcon, 0);
            grid.Children.Add(lockIcon);

            // نام فارسی
            var nameText = new TextBlock
            {
                Text = Features.GetDisplayName(featureKey),
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = unlocked
                    ? new SolidColorBrush(Color.FromRgb(248, 250, 252))
                    : new SolidColorBrush(Color.FromRgb(203, 213, 225)),
            };
            Grid.SetColumn(nameText, 1);
            grid.Children.Add(nameText);

            // آیکون دسته‌بندی (کنار نام)
            var categoryIcon = new TextBlock
            {
                Text = Features.GetIcon(featureKey),
                FontSize = 14,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(categoryIcon, 2);
            grid.Children.Add(categoryIcon);

            border.Child = grid;
            return border;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

        private void RedeemButton_Click(object sender, RoutedEventArgs e)
        {
            // Owner ties the dialog to this window, and ShowDialog blocks until it closes. A
            // successful redeem is reflected here only if SubscriptionManager raises
            // SubscriptionChanged, because no refresh is made after the dialog returns.
            var redeemWindow = new RedeemKeyWindow { Owner = this };
            redeemWindow.ShowDialog();
        }

        private void BuyButton_Click(object sender, RoutedEventArgs e)
        {
            // No purchase is started; this only shows an information box with a single OK button.
            MessageBox.Show(
                "💳 درگاه پرداخت (زرین‌پال) به‌زودی فعال می‌شود.\n\nبرای خرید فعلی، لطفاً از پشتیبانی کد لایسنس دریافت کنید.",
                "به‌زودی",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
    }
}
