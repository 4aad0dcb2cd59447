/*
 * Shows a list of game rooms fetched through RoomClient, lets the user narrow it by game and by
 * room name, and joins or creates rooms by opening a modal LobbyWindow. RefreshRoomsAsync is the
 * only place that loads data: it stores the list in _allRooms, rebuilds the game filter from it
 * and calls RenderRooms. The filter and search handlers re-render from that stored list without
 * contacting the server. A five-second timer repeats the refresh quietly, and a busy flag makes
 * overlapping refreshes drop out. The search box and game filter are built in code and placed
 * beside the header's refresh button once the window has loaded.
 */
using GalmeLin.APP.Models;
using GalmeLin.APP.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace GalmeLin.APP
{
    public partial class RoomWindow : Window
    {
        /// <summary>
        /// One client instance is used for every status check, list fetch and join made from this
        /// window.
        /// </summary>
        private readonly RoomClient _roomClient;
        /// <summary>
        /// Games handed to the create-room dialog; a null argument becomes an empty list, so the
        /// count check in CreateRoomButton_Click never sees null.
        /// </summary>
        private readonly List<GameInfo> _games;
        /// <summary>
        /// Built in code rather than in XAML; it only becomes visible once
        /// InsertGameFilterIntoHeader finds a place for it.
        /// </summary>
        private readonly ComboBox _gameFilterComboBox;
        private readonly TextBox _roomSearchTextBox;
        private readonly DispatcherTimer _autoRefreshTimer;
        /// <summary>
        /// Set for the whole of RefreshRoomsAsync. Every caller runs on the UI thread (timer,
        /// Loaded, clicks), so a plain bool is enough to drop overlapping calls.
        /// </summary>
        private bool _isRefreshing;
        /// <summary>
        /// Last list received from the server. It is kept when a later refresh fails or finds the
        /// server offline, so a filter or search change after that renders this older list again.
        /// </summary>
        private List<RoomSummary> _allRooms = new List<RoomSummary>();

        public RoomWindow(List<GameInfo> games)
        {
            InitializeComponent();
            _roomClient = new RoomClient();
            _games = games ?? new List<GameInfo>();
            _gameFilterComboBox = CreateGameFilterComboBox();
            // The handler is attached before the search box exists, so the initial SelectedIndex
            // assignment runs while RenderRooms could not yet read the search text; the combo
            // still has no items at that point.
            _gameFilterComboBox.SelectionChanged += GameFilterComboBox_SelectionChanged;
            _gameFilterComboBox.SelectedIndex = 0;
            _roomSearchTextBox = CreateRoomSearchTextBox();
            _roomSearchTextBox.TextChanged += RoomSearchTextBox_TextChanged;
            // Timer ticks pass silent: true, so the status text is not switched to the updating
            // message every five seconds.
            _autoRefreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
            _autoRefreshTimer.Tick += async (_, _) => await RefreshRoomsAsync(silent: true);
            // The visual tree, which FindButtonByContent searches, is only built by the time
            // Loaded fires. That is why the insertion happens here and not in the constructor.
            Loaded += async (_, _) =>
            {
                _autoRefreshTimer.Start();

                // Loaded can fire more than once. Without this check the controls would be
                // inserted again, and WPF throws when an element that already has a parent is
                // added to another panel.
                if (_gameFilterComboBox.Parent == null)
                {
                    InsertGameFilterIntoHeader();
                }

                await RefreshRoomsAsync(silent: false);
            };
        }

        private async Task RefreshRoomsAsync(bool silent = false)
        {
            // A refresh requested while another is running is skipped, not queued. For example,
            // pressing refresh during a timer refresh does nothing.
            if (_isRefreshing) return;

            _isRefreshing = true;
            try
            {
                if (!silent) SetServerStatus("سرور: در حال بروزرسانی...", "#64748B");

                // An offline result returns early, before _allRooms is touched, so the previous
                // list stays in memory even though the count shows zero.
                if (!await _roomClient.IsServerOnlineAsync())
                {
                    SetServerStatus("سرور: آفلاین", "#F87171");
                    RoomCountText.Text = "0 اتاق";
                    RenderEmptyState("سرور اتاق‌ها در دسترس نیست.\u200F", "اتصال شبکه یا وضعیت Room Server را بررسی کنید.\u200F");
                    return;
                }

                SetServerStatus("سرور: آنلاین", "#34D399");
                var rooms = await _roomClient.GetRoomsAsync();
                // This must be assigned before RefreshGameFilterItems runs. Clearing and
                // reselecting combo items can raise SelectionChanged, and its handler renders from
                // _allRooms.
                _allRooms = rooms;
                RefreshGameFilterItems();
                // Renders the new list once more after the filter rebuild, so the final view
                // matches both the fresh data and the restored selection.
                RenderRooms(rooms);
            }
            catch (Exception ex)
            {
                // Any failure in the status check, the fetch or the rendering ends here; the
                // exception text is shown to the user and also logged.
                SetServerStatus("سرور: خطا", "#F87171");
                RoomCountText.Text = "خطا";
                RenderEmptyState("دریافت اتاق‌ها با خطا مواجه شد.\u200F", ex.Message);
                AppLogger.Error("Could not refresh room list.", "ROOM", ex);
            }
            finally
            {
                // Runs on every path, including the offline early return, so one failure cannot
                // block all later refreshes.
                _isRefreshing = false;
            }
        }

        private void RenderRooms(List<RoomSummary> rooms)
        {
            // Each render throws away all cards and builds new ones. Cards keep no state between
            // renders.
            RoomsPanel.Children.Clear();

            // The "all games" item carries an empty Tag, and no selection also gives an empty
            // string, so both mean "no game filter".
            string selectedGame = (_gameFilterComboBox.SelectedItem as ComboBoxItem)?.Tag as string ?? string.Empty;
            string searchText = _roomSearchTextBox.Text.Trim();

            IEnumerable<RoomSummary> filteredRooms = rooms;

            if (!string.IsNullOrWhiteSpace(selectedGame))
            {
                // Tags come from trimmed names in RefreshGameFilterItems, so the room's name is
                // trimmed before comparing. A room with a null GameName never matches a chosen
                // game.
                filteredRooms = filteredRooms
                    .Where(room => string.Equals(room.GameName?.Trim(), selectedGame, StringComparison.OrdinalIgnoreCase));
            }

            if (!string.IsNullOrWhiteSpace(searchText))
            {
                // Substring match that ignores case. Rooms with no name are excluded whenever
                // search text is present.
                filteredRooms = filteredRooms
                    .Where(room => !string.IsNullOrWhiteSpace(room.Name) &&
                                   room.Name.Contains(searchText, StringComparison.OrdinalIgnoreCase));
            }

            // Materialised once, because the three counts, the empty check and the ordering below
            // each enumerate it.
            var roomsList = filteredRooms.ToList();

            // The counts cover the filtered list, not every room. For example, 3/4 not started is
            // joinable, 4/4 not started is full, and any started room counts as running whatever
            // its player count. A room with MaxPlayers 0 and no players counts as full.
            int waiting = roomsList.Count(room => !room.GameStarted && room.PlayerCount < room.MaxPlayers);
            int full = roomsList.Count(room => !room.GameStarted && room.PlayerCount >= room.MaxPlayers);
            int running = roomsList.Count(room => room.GameStarted);
            RoomCountText.Text = $"{roomsList.Count} اتاق   •   قابل ورود: {waiting}   •   پر: {full}   •   در حال بازی: {running}";

            // The empty-state title names whichever filters are active: search and game together,
            // search only, game only, or neither.
            if (roomsList.Count == 0)
            {
                string emptyTitle;
                if (!string.IsNullOrWhiteSpace(searchText) && !string.IsNullOrWhiteSpace(selectedGame))
                {
                    emptyTitle = $"برای «{searchText}» در بازی «{selectedGame}» اتاقی پیدا نشد.\u200F";
                }
                else if (!string.IsNullOrWhiteSpace(searchText))
                {
                    emptyTitle = $"برای «{searchText}» اتاقی پیدا نشد.\u200F";
                }
                else if (!string.IsNullOrWhiteSpace(selectedGame))
                {
                    emptyTitle = $"برای «{selectedGame}» اتاقی پیدا نشد.\u200F";
                }
                else
                {
                    emptyTitle = "هنوز هیچ اتاق فعالی وجود ندارد.\u200F";
                }

                RenderEmptyState(emptyTitle, "نام اتاق یا فیلتر بازی را تغییر بده یا یک اتاق جدید بساز.\u200F");
                return;
            }

            // Joinable rooms get key 0, full rooms 1 and started rooms 2. A started room that is
            // also full still gets 2. Within each group the newest CreatedAt comes first.
            var orderedRooms = roomsList
                .OrderBy(room => room.GameStarted ? 2 : room.PlayerCount >= room.MaxPlayers ? 1 : 0)
                .ThenByDescending(room => room.CreatedAt)
                .ToList();

            foreach (var room in orderedRooms)
            {
                RoomsPanel.Children.Add(CreateRoomCard(room));
            }
        }

        private ComboBox CreateGameFilterComboBox()
        {
            // Right-to-left layout and colours are set here. The look of the box itself comes from
            // the template parsed at the end of this method.
            var comboBox = new ComboBox
            {
                Width = 190,
                Height = 40,
                Margin = new Thickness(8, 0, 0, 0),
                FlowDirection = FlowDirection.RightToLeft,
                Background = Brush("#111827"),
                Foreground = Brush("#E2E8F0"),
                BorderBrush = Brush("#243248"),
                BorderThickness = new Thickness(1),
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                ToolTip = "فیلتر اتاق‌ها بر اساس بازی",
                SnapsToDevicePixels = true,
                IsTextSearchEnabled = false
            };

            // Stored in the combo's own resources under the ComboBoxItem type key. It therefore
            // styles every item added later by RefreshGameFilterItems without being set on each
            // item.
            var itemStyle = new Style(typeof(ComboBoxItem));
            itemStyle.Setters.Add(new Setter(Control.BackgroundProperty, Brush("#0F172A")));
            itemStyle.Setters.Add(new Setter(Control.ForegroundProperty, Brush("#E2E8F0")));
            itemStyle.Setters.Add(new Setter(Control.BorderBrushProperty, Brush("#0F172A")));
            itemStyle.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
            itemStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(10, 8, 10, 8)));
            itemStyle.Setters.Add(new Setter(Control.FontSizeProperty, 12.0));
            itemStyle.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.SemiBold));
            itemStyle.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Right));
            itemStyle.Setters.Add(new Setter(FlowDirectionProperty, FlowDirection.RightToLeft));

            // The selected-item trigger is added after the hover trigger. When both are true, the
            // later trigger's background wins, so the selected colour shows under the mouse.
            var hoverTrigger = new Trigger
            {
                Property = IsMouseOverProperty,
                Value = true
            };
            hoverTrigger.Setters.Add(new Setter(Control.BackgroundProperty, Brush("#182338")));
            hoverTrigger.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.White));
            itemStyle.Triggers.Add(hoverTrigger);

            var selectedTrigger = new Trigger
            {
                Property = ListBoxItem.IsSelectedProperty,
                Value = true
            };
            selectedTrigger.Setters.Add(new Setter(Control.BackgroundProperty, Brush("#1E3A8A")));
            selectedTrigger.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.White));
            itemStyle.Triggers.Add(selectedTrigger);

            comboBox.Resources[typeof(ComboBoxItem)] = itemStyle;

            // The toggle button's IsChecked is bound two-way to IsDropDownOpen, so a click opens
            // the list. The popup is named PART_Popup, the part name ComboBox looks for.
            // StaysOpen='False' closes it on an outside click, and its width follows the combo's
            // ActualWidth.
            string templateXaml = @"
<ControlTemplate
    xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
    xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'
    TargetType='{x:Type ComboBox}'>
    <Grid SnapsToDevicePixels='True'>
        <Border x:Name='Chrome'
                Background='{TemplateBinding Background}'
                BorderBrush='{TemplateBinding BorderBrush}'
                BorderThickness='{TemplateBinding BorderThickness}'
                CornerRadius='9'/>

        <ToggleButton x:Name='DropDownToggle'
                      Margin='1'
                      Background='Transparent'
                      BorderBrush='Transparent'
                      BorderThickness='0'
                      Foreground='{TemplateBinding Foreground}'
                      Focusable='True'
                      IsChecked='{Binding IsDropDownOpen, RelativeSource={RelativeSource TemplatedParent}, Mode=TwoWay}'>
            <ToggleButton.Template>
                <ControlTemplate TargetType='{x:Type ToggleButton}'>
                    <Border Background='{TemplateBinding Background}'
                            BorderBrush='{TemplateBinding BorderBrush}'
                            BorderThickness='{TemplateBinding BorderThickness}'
                            CornerRadius='8'>
                        <ContentPresenter HorizontalAlignment='Stretch'
                                          VerticalAlignment='Stretch'/>
                    </Border>
                </ControlTemplate>
            </ToggleButton.Template>

            <Grid Margin='10,0'>
                <Grid.ColumnDefinitions>
                    <ColumnDefinition Width='*'/>
                    <ColumnDefinition Width='24'/>
                </Grid.ColumnDefinitions>

                <ContentPresenter Grid.Column='0'
                                  Content='{TemplateBinding SelectionBoxItem}'
                                  ContentTemplate='{TemplateBinding SelectionBoxItemTemplate}'
                                  ContentStringFormat='{TemplateBinding SelectionBoxItemStringFormat}'
                                  VerticalAlignment='Center'
                                  HorizontalAlignment='Right'
                                  FlowDirection='RightToLeft'/>

                <TextBlock Grid.Column='1'
                           Text='▼'
                           FontSize='9'
                           Foreground='#94A3B8'
                           HorizontalAlignment='Center'
                           VerticalAlignment='Center'
                           FlowDirection='LeftToRight'/>
            </Grid>
        </ToggleButton>

        <Popup x:Name='PART_Popup'
               Placement='Bottom'
               AllowsTransparency='True'
               Focusable='False'
               IsOpen='{TemplateBinding IsDropDownOpen}'
               PopupAnimation='Fade'
               StaysOpen='False'>
            <Border Width='{Binding ActualWidth, RelativeSource={RelativeSource TemplatedParent}}'
                    Margin='0,4,0,0'
                    Background='#0F172A'
                    BorderBrush='#243248'
                    BorderThickness='1'
                    CornerRadius='9'>
                <ScrollViewer MaxHeight='280'
                              HorizontalScrollBarVisibility='Disabled'
                              VerticalScrollBarVisibility='Auto'>
                    <ItemsPresenter KeyboardNavigation.DirectionalNavigation='Contained'/>
                </ScrollViewer>
            </Border>
        </Popup>
    </Grid>

    <ControlTemplate.Triggers>
        <Trigger Property='IsMouseOver' Value='True'>
            <Setter TargetName='Chrome' Property='BorderBrush' Value='#334155'/>
        </Trigger>
        <Trigger Property='IsKeyboardFocusWithin' Value='True'>
            <Setter TargetName='Chrome' Property='BorderBrush' Value='#3B82F6'/>
        </Trigger>
        <Trigger Property='IsEnabled' Value='False'>
            <Setter TargetName='Chrome' Property='Opacity' Value='0.5'/>
        </Trigger>
    </ControlTemplate.Triggers>
</ControlTemplate>";

            // XamlReader.Parse builds the template at runtime. Invalid markup in the string
            // therefore throws here, during window construction, and not at compile time.
            comboBox.Template = (ControlTemplate)System.Windows.Markup.XamlReader.Parse(templateXaml);
            return comboBox;
        }

        private TextBox CreateRoomSearchTextBox()
        {
            // Every keystroke raises TextChanged, which re-renders immediately from the cached
            // list with no delay.
            return new TextBox
            {
                Width = 220,
                Height = 40,
                Margin = new Thickness(8, 0, 0, 0),
                Padding = new Thickness(12, 0, 12, 0),
                VerticalContentAlignment = VerticalAlignment.Center,
                FlowDirection = FlowDirection.RightToLeft,
                Background = Brush("#111827"),
                Foreground = Brush("#E2E8F0"),
                BorderBrush = Brush("#243248"),
                BorderThickness = new Thickness(1),
                FontSize = 12,
                ToolTip = "جستجو بر اساس نام اتاق",
                Text = ""
            };
        }

        /// <summary>
        /// Rebuilds the combo from the game names in the current _allRooms and keeps the user's
        /// chosen game selected when it still exists.
        /// </summary>
        private void RefreshGameFilterItems()
        {
            // The current choice is read before the items are cleared; clearing removes the
            // selection.
            string selectedGame = (_gameFilterComboBox.SelectedItem as ComboBoxItem)?.Tag as string ?? string.Empty;

            // Names are trimmed, blanks are dropped and duplicates are merged ignoring case.
            // Distinct keeps the first spelling seen, so "Chess" and "chess" give one entry with
            // whichever came first. The list is sorted ignoring case.
            var gameNames = _allRooms
                .Select(room => room.GameName?.Trim())
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Select(name => name!)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                .ToList();

            _gameFilterComboBox.Items.Clear();
            // Index 0 is always the "all games" entry, whose empty Tag turns the game filter off.
            _gameFilterComboBox.Items.Add(new ComboBoxItem { Content = "همه بازی‌ها", Tag = string.Empty });

            // If the chosen game no longer appears in any room, the selection falls back to this
            // index, the "all games" entry.
            int selectedIndex = 0;

            for (int i = 0; i < gameNames.Count; i++)
            {
                string gameName = gameNames[i];
                _gameFilterComboBox.Items.Add(new ComboBoxItem
                {
                    Content = gameName,
                    Tag = gameName
                });

                if (string.Equals(gameName, selectedGame, StringComparison.OrdinalIgnoreCase))
                {
                    // One is added because index 0 is the "all games" item. For example, a match
                    // with the first game name (i = 0) selects combo index 1.
                    selectedIndex = i + 1;
                }
            }

            _gameFilterComboBox.SelectedIndex = selectedIndex;
        }

        private void GameFilterComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Filtering only re-renders the cached list from the last refresh; it does not contact
            // the server.
            RenderRooms(_allRooms);
        }

        private void RoomSearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            RenderRooms(_allRooms);
        }

        private void InsertGameFilterIntoHeader()
        {
            // Finds the header by the refresh button's text, so the insertion depends on that
            // button's Content string staying exactly this.
            var refreshButton = FindButtonByContent(this, "بروزرسانی");
            // If the button is missing or its parent is not a Panel, nothing is inserted. The
            // Parent check in Loaded will then try again on the next Loaded.
            if (refreshButton?.Parent is Panel parent)
            {
                var insertIndex = parent.Children.IndexOf(refreshButton);
                // The search box takes the refresh button's position and the combo goes right
                // after it, which pushes the refresh button behind both.
                parent.Children.Insert(insertIndex, _roomSearchTextBox);
                parent.Children.Insert(insertIndex + 1, _gameFilterComboBox);
            }
        }

        /// <summary>
        /// Depth-first search of the visual tree that returns the first Button whose Content text
        /// equals the given string, ignoring case, or null when none matches.
        /// </summary>
        private static Button? FindButtonByContent(DependencyObject root, string content)
        {
            int count = VisualTreeHelper.GetChildrenCount(root);

            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);

                if (child is Button button)
                {
                    // Content is compared through ToString, so a button whose content is an
                    // element, not a string, cannot match.
                    if (string.Equals(button.Content?.ToString(), content, StringComparison.OrdinalIgnoreCase))
                    {
                        return button;
                    }
                }

                // A button that does not match is still searched, so a matching button nested
                // inside another element's template can be found.
                var result = FindButtonByContent(child, content);
                if (result != null)
                {
                    return result;
                }
            }

            return null;
        }

        /// <summary>
        /// Replaces all cards with one centred placeholder card that shows a title and a subtitle.
        /// </summary>
        private void RenderEmptyState(string title, string subtitle)
        {
            RoomsPanel.Children.Clear();

            var empty = new Border
            {
                MinHeight = 260,
                Margin = new Thickness(6),
                Padding = new Thickness(28),
                Background = Brush("#0F172A"),
                BorderBrush = Brush("#1E293B"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(14)
            };

            var stack = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                FlowDirection = FlowDirection.RightToLeft
            };

            stack.Children.Add(new TextBlock
            {
                Text = "☰",
                FontSize = 34,
                Foreground = Brush("#475569"),
                HorizontalAlignment = HorizontalAlignment.Center
            });

            stack.Children.Add(new TextBlock
            {
                Text = title,
                FontSize = 19,
                FontWeight = FontWeights.SemiBold,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 12, 0, 0)
            });

            stack.Children.Add(new TextBlock
            {
                Text = subtitle,
                FontSize = 12,
                Foreground = Brush("#64748B"),
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 500,
                TextAlignment = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 7, 0, 0)
            });

            empty.Child = stack;
            RoomsPanel.Children.Add(empty);
        }

        private Border CreateRoomCard(RoomSummary room)
        {
            // A room counts as closed when its game has started or it is at capacity. For example,
            // 4/4 is full and closed, and 2/4 after the game started is closed but not full.
            bool isFull = room.PlayerCount >= room.MaxPlayers;
            bool isClosed = room.GameStarted || isFull;

            var card = new Border
            {
                Margin = new Thickness(0, 0, 0, 12),
                Padding = new Thickness(18),
                Background = Brush("#0F172A"),
                BorderBrush = Brush("#1E293B"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(14),
                Effect = new DropShadowEffect
                {
                    BlurRadius = 18,
                    ShadowDepth = 0,
                    Opacity = .2
                }
            };

            // The card grid runs left to right, with the info column taking the remaining width
            // and the button column sized to its content. Each column sets its own right-to-left
            // flow.
            var mainGrid = new Grid { FlowDirection = FlowDirection.LeftToRight };
            mainGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            mainGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var info = new StackPanel { FlowDirection = FlowDirection.RightToLeft };

            info.Children.Add(new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(room.Name) ? "اتاق بدون نام" : room.Name,
                FontSize = 19,
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.White
            });

            var gameRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0), FlowDirection = FlowDirection.RightToLeft };
            gameRow.Children.Add(new TextBlock { Text = "بازی", FontSize = 11, Foreground = Brush("#64748B") });
            gameRow.Children.Add(new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(room.GameName) ? "نامشخص" : room.GameName,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = Brush("#CBD5E1"),
                Margin = new Thickness(6, 0, 0, 0)
            });
            info.Children.Add(gameRow);

            var idRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0), FlowDirection = FlowDirection.RightToLeft };
            idRow.Children.Add(new TextBlock { Text = "کد اتاق", FontSize = 10, Foreground = Brush("#64748B") });
            idRow.Children.Add(new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(room.Id) ? "نامشخص" : room.Id,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = Brush("#94A3B8"),
                Margin = new Thickness(6, 0, 0, 0),
                FlowDirection = FlowDirection.LeftToRight
            });
            info.Children.Add(idRow);

            var badges = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0), FlowDirection = FlowDirection.RightToLeft };
            // The capacity badge turns red when the room is full and green otherwise.
            badges.Children.Add(CreateMetaBadge($"{room.PlayerCount} / {room.MaxPlayers}", isFull ? "#7F1D1D" : "#064E3B", isFull ? "#FCA5A5" : "#6EE7B7"));
            badges.Children.Add(CreateMetaBadge(room.IsPasswordProtected ? "🔒 خصوصی" : "عمومی", "#172033", "#CBD5E1"));
            badges.Children.Add(CreateMetaBadge(room.GameStarted ? "در حال اجرا" : "منتظر بازیکن", room.GameStarted ? "#3F1D2B" : "#172033", room.GameStarted ? "#FDA4AF" : "#94A3B8"));
            info.Children.Add(badges);

            Grid.SetColumn(info, 0);
            mainGrid.Children.Add(info);

            var actions = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left,
                FlowDirection = FlowDirection.RightToLeft,
                Margin = new Thickness(24, 0, 0, 0)
            };

            // A closed room gets a disabled button with muted colours. The rounded template has no
            // disabled visuals of its own, so these brushes are what show the state.
            var joinButton = new Button
            {
                Content = isClosed ? "غیرقابل ورود" : "ورود به اتاق",
                FlowDirection = FlowDirection.RightToLeft,
                Width = 128,
                Height = 42,
                IsEnabled = !isClosed,
                Background = Brush(isClosed ? "#1E293B" : "#2563EB"),
                Foreground = Brush(isClosed ? "#64748B" : "#FFFFFF"),
                BorderBrush = Brush(isClosed ? "#334155" : "#3B82F6"),
                BorderThickness = new Thickness(1),
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Cursor = System.Windows.Input.Cursors.Hand
            };
            ApplyRoundedButtonTemplate(joinButton, 9);
            // The handler captures this room snapshot and this button, and JoinRoomAsync uses both
            // to restore the button's state afterwards.
            joinButton.Click += async (_, _) => await JoinRoomAsync(room, joinButton);

            actions.Children.Add(joinButton);
            Grid.SetColumn(actions, 1);
            mainGrid.Children.Add(actions);

            card.Child = mainGrid;

            // Hover swaps the card's brushes directly; each swap creates new frozen brushes
            // through Brush.
            card.MouseEnter += (_, _) =>
            {
                card.Background = Brush("#111D31");
                card.BorderBrush = Brush("#334155");
            };

            card.MouseLeave += (_, _) =>
            {
                card.Background = Brush("#0F172A");
                card.BorderBrush = Brush("#1E293B");
            };

            return card;
        }

        /// <summary>
        /// A small rounded label whose background and text colours are passed as hex strings that
        /// Brush can parse.
        /// </summary>
        private static Border CreateMetaBadge(string text, string backgroundHex, string foregroundHex)
        {
            var badge = new Border
            {
                Background = Brush(backgroundHex),
                CornerRadius = new CornerRadius(7),
                Padding = new Thickness(9, 5, 9, 5),
                Margin = new Thickness(0, 0, 7, 0)
            };

            badge.Child = new TextBlock
            {
                Text = text,
                Foreground = Brush(foregroundHex),
                FontSize = 10,
                FontWeight = FontWeights.SemiBold,
                FlowDirection = FlowDirection.RightToLeft
            };

            return badge;
        }

        private async Task JoinRoomAsync(RoomSummary room, Button button)
        {
            // The player name is read from the window's name box each time, so it can change
            // between joins.
            string playerName = PlayerNameTextBox.Text.Trim();

            if (string.IsNullOrWhiteSpace(playerName))
            {
                MessageBox.Show("نام بازیکن را وارد کنید.\u200F", "کافه‌بازی", MessageBoxButton.OK, MessageBoxImage.Warning);
                PlayerNameTextBox.Focus();
                return;
            }

            // Stays null for open rooms. For protected rooms it holds whatever was typed, which
            // can be an empty string if OK was pressed with nothing entered.
            string? password = null;

            if (room.IsPasswordProtected)
            {
                password = ShowPasswordDialog();
                // Null means the dialog was cancelled or closed, so no join request is sent.
                if (password == null) return;
            }

            try
            {
                // The button is disabled while the request runs, so a second click cannot send
                // another join.
                button.IsEnabled = false;
                button.Content = "در حال ورود...";

                var result = await _roomClient.JoinRoomAsync(room.Id, playerName, password);

                // A reply marked successful but carrying no room is treated as a failure, because
                // OpenLobby needs room details.
                if (!result.Success || result.Room == null)
                {
                    MessageBox.Show(
                        GetJoinStateMessage(result.Message, room),
                        "ورود به اتاق",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    // Returning inside the try still runs the finally block, which restores the
                    // button.
                    return;
                }

                // OpenLobby blocks until the lobby closes, so the finally block runs only after
                // the user leaves the lobby.
                OpenLobby(result.Room, playerName);
            }
            catch (Exception ex)
            {
                AppLogger.Error($"Join room failed. Room='{room.Id}'", "ROOM", ex);
                MessageBox.Show(
                    "خطا هنگام ورود به اتاق:\n\n" + ex.Message,
                    "ورود به اتاق",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                // The enabled state is rebuilt from the room snapshot this card was created with,
                // not from fresh server data.
                button.IsEnabled = !room.GameStarted && room.PlayerCount < room.MaxPlayers;
                button.Content = "ورود به اتاق";
            }
        }

        /// <summary>
        /// Maps a failed join to a user message. The room snapshot is checked first, then the
        /// server text for known keywords, and any other text is shown unchanged.
        /// </summary>
        private static string GetJoinStateMessage(string? error, RoomSummary room)
        {
            string value = (error ?? string.Empty).Trim();

            // A started or full room in the local snapshot decides the message before the server
            // text is looked at.
            if (room.GameStarted)
                return "این اتاق بازی را شروع کرده و دیگر امکان ورود به آن وجود ندارد.";

            if (room.PlayerCount >= room.MaxPlayers)
                return "ظرفیت این اتاق تکمیل شده است.";

            // Substring keyword checks on the server message that ignore case. For example, "Room
            // is full" matches "full" and gives the capacity message.
            if (value.Contains("پر", StringComparison.OrdinalIgnoreCase) ||
                value.Contains("full", StringComparison.OrdinalIgnoreCase))
            {
                return "ظرفیت این اتاق تکمیل شده است.";
            }

            if (value.Contains("شروع", StringComparison.OrdinalIgnoreCase) ||
                value.Contains("started", StringComparison.OrdinalIgnoreCase) ||
                value.Contains("در حال اجرا", StringComparison.OrdinalIgnoreCase))
            {
                return "این اتاق بازی را شروع کرده و دیگر امکان ورود به آن وجود ندارد.";
            }

            // An empty or missing server message becomes a generic failure text; otherwise the
            // server's own text is shown.
            return string.IsNullOrWhiteSpace(value) ? "ورود به اتاق ناموفق بود." : value;
        }

        private void OpenLobby(RoomInfo room, string playerName)
        {
            var lobby = new LobbyWindow(room, playerName)
            {
                Owner = this
            };

            // ShowDialog blocks here until the lobby closes. While it is open, WPF keeps running
            // the dispatcher, so the auto-refresh timer keeps ticking in the background.
            lobby.ShowDialog();
            // The refresh task is discarded, not awaited. RefreshRoomsAsync catches its own
            // exceptions, so none are left unobserved.
            _ = RefreshRoomsAsync(silent: false);
        }

        private async void CreateRoomButton_Click(object sender, RoutedEventArgs e)
        {
            // Creating a room needs at least one game from the constructor's list; with none, only
            // a warning is shown.
            if (_games.Count == 0)
            {
                MessageBox.Show("هیچ بازی‌ای در Library وجود ندارد.\u200F", "کافه‌بازی", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var createWindow = new CreateRoomWindow(_games)
            {
                Owner = this
            };

            // The lobby opens only when the dialog closes with a true result, a created room and a
            // non-blank player name.
            if (createWindow.ShowDialog() == true && createWindow.CreatedRoom != null && !string.IsNullOrWhiteSpace(createWindow.PlayerName))
            {
                OpenLobby(createWindow.CreatedRoom, createWindow.PlayerName);
                // OpenLobby has already started a refresh. If that one is still running, the busy
                // flag drops this awaited one.
                await RefreshRoomsAsync(silent: false);
            }
        }

        private async void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            await RefreshRoomsAsync(silent: false);
        }

        protected override void OnClosed(EventArgs e)
        {
            // A running DispatcherTimer stays registered with the dispatcher. Without Stop, it
            // would keep refreshing and touching this window's controls after close.
            _autoRefreshTimer.Stop();
            base.OnClosed(e);
        }

        /// <summary>
        /// Shows a modal password prompt and returns the typed text on OK. Cancel or closing the
        /// window returns null.
        /// </summary>
        private string? ShowPasswordDialog()
        {
            var window = new Window
            {
                Title = "رمز اتاق",
                Width = 390,
                Height = 205,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this,
                Background = Brush("#0D1422"),
                ResizeMode = ResizeMode.NoResize,
                FontFamily = new FontFamily("Segoe UI"),
                FlowDirection = FlowDirection.RightToLeft
            };

            var layout = new StackPanel
            {
                Margin = new Thickness(24)
            };

            layout.Children.Add(new TextBlock
            {
                Text = "رمز این اتاق را وارد کنید.\u200F",
                FontSize = 15,
                FontWeight = FontWeights.SemiBold,
                Foreground = Brushes.White,
                Margin = new Thickness(0, 0, 0, 12)
            });

            var passwordBox = new PasswordBox
            {
                Height = 40,
                Background = Brush("#0F172A"),
                Foreground = Brushes.White,
                BorderBrush = Brush("#243248"),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(10, 0, 10, 0)
            };
            layout.Children.Add(passwordBox);

            var actions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Left,
                FlowDirection = FlowDirection.LeftToRight,
                Margin = new Thickness(0, 18, 0, 0)
            };

            var cancelButton = new Button
            {
                Content = "انصراف",
                FlowDirection = FlowDirection.RightToLeft,
                Width = 90,
                Height = 36,
                Background = Brush("#111827"),
                Foreground = Brush("#CBD5E1"),
                BorderBrush = Brush("#243248"),
                BorderThickness = new Thickness(1)
            };

            var okButton = new Button
            {
                Content = "ورود",
                FlowDirection = FlowDirection.RightToLeft,
                Width = 90,
                Height = 36,
                Margin = new Thickness(8, 0, 0, 0),
                Background = Brush("#2563EB"),
                Foreground = Brushes.White,
                BorderBrush = Brush("#3B82F6"),
                BorderThickness = new Thickness(1)
            };
            ApplyRoundedButtonTemplate(cancelButton, 8);
            ApplyRoundedButtonTemplate(okButton, 8);

            // Captured by the OK handler. It is only assigned there, so every other way of closing
            // leaves it null.
            string? result = null;

            // Setting DialogResult on a window shown with ShowDialog closes it and returns from
            // ShowDialog.
            cancelButton.Click += (_, _) => { window.DialogResult = false; };
            okButton.Click += (_, _) =>
            {
                result = passwordBox.Password;
                window.DialogResult = true;
            };

            actions.Children.Add(cancelButton);
            actions.Children.Add(okButton);
            layout.Children.Add(actions);

            window.Content = layout;
            // Focus is moved to the password box once the dialog has loaded, so typing can start
            // at once.
            window.Loaded += (_, _) => passwordBox.Focus();
            window.ShowDialog();

            return result;
        }

        private void SetServerStatus(string text, string colorHex)
        {
            // The text and the indicator dot share one colour, so a single hex value sets both.
            ServerStatusText.Text = text;
            ServerStatusText.Foreground = Brush(colorHex);
            ServerStatusIndicator.Fill = Brush(colorHex);
        }

        /// <summary>
        /// Replaces the button's whole template with a rounded Border around a ContentPresenter.
        /// The default hover, pressed and disabled visuals are gone, and only the brushes set on
        /// the button show its state.
        /// </summary>
        private static void ApplyRoundedButtonTemplate(Button button, double radius)
        {
            var template = new ControlTemplate(typeof(Button));
            var border = new FrameworkElementFactory(typeof(Border));

            // Template bindings let later changes to the button's Background, BorderBrush or
            // BorderThickness show up in the rounded border.
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Button.BackgroundProperty));
            border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Button.BorderBrushProperty));
            border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Button.BorderThicknessProperty));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(radius));

            var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
            presenter.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
            presenter.SetValue(VerticalAlignmentProperty, VerticalAlignment.Stretch);

            border.AppendChild(presenter);
            template.VisualTree = border;
            button.Template = template;
        }

        private static SolidColorBrush Brush(string hex)
        {
            // Accepts colour strings such as "#2563EB" and throws on one it cannot parse. A new
            // brush is made on every call.
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            // Freezing makes the brush read-only, so it cannot be changed after creation and WPF
            // does not need to watch it for changes.
            brush.Freeze();
            return brush;
        }
    }
}
