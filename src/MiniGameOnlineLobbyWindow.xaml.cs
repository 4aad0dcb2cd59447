/*
 * Runs the online mini-game lobby. It connects to the server when the window loads, lets the user
 * either create a room (becoming host) or join one by a six-character code, then sends a single
 * ready signal. Network events from the client are logged to StatusText on the UI thread. When the
 * game starts, the window picks the local player from the start info and hands the live client to
 * the owning MainWindow. The _transferredToGame flag then stops OnClosed from disposing a client
 * that is still in use.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using GalmeLin.APP.Services;

namespace GalmeLin.APP
{
    public partial class MiniGameOnlineLobby : Window
    {
        /// <summary>
        /// This window owns the client until a game starts. After that, the main window holds it,
        /// and OnClosed leaves it alone.
        /// </summary>
        private readonly MiniGameNetworkClient _client;
        private string _myRoomCode;
        /// <summary>
        /// Decides which player of the start info becomes Me: the host is Player1 and the joiner is
        /// Player2.
        /// </summary>
        private bool _isHost;
        /// <summary>
        /// Blocks a second ready message. It is cleared again if sending fails, so the user can
        /// retry.
        /// </summary>
        private bool _readySent = false;
        private bool _transferredToGame = false;

        public MiniGameOnlineLobby(string baseUrl, string token)
        {
            InitializeComponent();
            _client = new MiniGameNetworkClient(baseUrl, token);
            Loaded += OnLoaded;
            Closed += OnClosed;
        }

        /// <summary>
        /// This handler is async void, so every failure is caught here. A failed connect shows an
        /// error and closes the window, and OnClosed then disposes the client.
        /// </summary>
        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                AppendLog("اتصال به سرور...");
                await _client.ConnectAsync();
                AppendLog("اتصال برقرار شد");

                // Handlers are attached only after ConnectAsync returns, so nothing raised during
                // connection reaches them. Each handler goes through Dispatcher.Invoke, so
                // controls are touched on the UI thread whatever thread the client raises on.
                _client.OnPlayerJoined += p => Dispatcher.Invoke(() => OnPlayerJoined(p));
                _client.OnPlayerLeft += id => Dispatcher.Invoke(() => AppendLog($"بازیکن خارج شد (id={id})"));
                _client.OnPlayerReady += (id, rdy) => Dispatcher.Invoke(() => AppendLog($"بازیکن {id} آماده شد"));
                _client.OnCountdown += s => Dispatcher.Invoke(() => AppendLog($"شمارش معکوس: {s}..."));
                _client.OnGameStarted += info => Dispatcher.Invoke(() => OnGameStarted(info));
                _client.OnError += (code, msg) => Dispatcher.Invoke(() => AppendLog($"خطا: {code} - {msg}"));
                _client.OnDisconnected += ex => Dispatcher.Invoke(() => AppendLog($"قطع اتصال: {ex?.Message ?? "بدون جزئیات"}"));
            }
            catch (Exception ex)
            {
                AppendLog($"خطا در اتصال: {ex.Message}");
                MessageBox.Show($"خطا در اتصال به سرور:\n{ex.Message}\n\nاحتمالاً توکن نامعتبره یا سرور در دسترس نیست.", "خطا", MessageBoxButton.OK, MessageBoxImage.Error);
                Close();
            }
        }

        private async void CreateRoomButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                CreateRoomButton.IsEnabled = false;
                AppendLog("ساخت اتاق...");
                // The host first creates the room and then joins it like any other player.
                _myRoomCode = await _client.CreateRoomAsync();
                _isHost = true;
                await _client.JoinRoomAsync(_myRoomCode);
                AppendLog($"اتاق ساخته شد: {_myRoomCode}");
                AppendLog($"کد رو به دوستت بده تا وارد شه");
                AppendLog($"منتظر ورود حریف...");

                CreateRoomButton.Visibility = Visibility.Collapsed;
                JoinRoomButton.Visibility = Visibility.Collapsed;
                RoomCodeBox.Text = _myRoomCode;
                RoomCodeBox.IsReadOnly = true;
                ReadyButton.Visibility = Visibility.Visible;

                // A clipboard failure, such as another process holding the clipboard, is ignored
                // because the code is already shown in RoomCodeBox.
                try { Clipboard.SetText(_myRoomCode); AppendLog("کد توی clipboard کپی شد"); } catch { }
            }
            catch (Exception ex)
            {
                AppendLog($"خطا: {ex.Message}");
                // Only the clicked button is re-enabled on failure. The buttons are collapsed only
                // after a successful create.
                CreateRoomButton.IsEnabled = true;
            }
        }

        private async void JoinRoomButton_Click(object sender, RoutedEventArgs e)
        {
            // Input is trimmed and upper-cased, so " ab12cd" becomes "AB12CD". Null or
            // wrong-length input is rejected before any network call.
            var code = RoomCodeBox.Text?.Trim().ToUpperInvariant();
            if (string.IsNullOrEmpty(code) || code.Length != 6)
            {
                AppendLog("کد باید ۶ کاراکتر باشه");
                return;
            }
            try
            {
                JoinRoomButton.IsEnabled = false;
                AppendLog($"ورود به اتاق {code}...");
                _myRoomCode = code;
                _isHost = false;
                await _client.JoinRoomAsync(code);
                AppendLog($"وارد اتاق {code} شدی");
                AppendLog($"دکمه آماده رو بزن");

                CreateRoomButton.Visibility = Visibility.Collapsed;
                JoinRoomButton.Visibility = Visibility.Collapsed;
                RoomCodeBox.IsReadOnly = true;
                ReadyButton.Visibility = Visibility.Visible;
            }
            catch (Exception ex)
            {
                AppendLog($"خطا: {ex.Message}");
                JoinRoomButton.IsEnabled = true;
            }
        }

        private async void ReadyButton_Click(object sender, RoutedEventArgs e)
        {
            if (_readySent) return;
            try
            {
                // The flag is set and the button disabled before the await, so a second click
                // during the send returns early.
                _readySent = true;
                ReadyButton.IsEnabled = false;
                AppendLog("آماده شدم، منتظر حریف...");
                await _client.ReadyAsync();
            }
            catch (Exception ex)
            {
                AppendLog($"خطا: {ex.Message}");
                _readySent = false;
                ReadyButton.IsEnabled = true;
            }
        }

        private async void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Leave errors are swallowed, so Cancel always closes the window.
            try { await _client.LeaveRoomAsync(); } catch { }
            Close();
        }

        private void OnPlayerJoined(MgPlayerInfo p)
        {
            AppendLog($"بازیکن {p.Username} (slot {p.Slot}) پیوست");
            if (_isHost) AppendLog($"دکمه آماده رو بزن");
        }

        private void OnGameStarted(MgGameStartInfo info)
        {
            try
            {
                AppendLog("بازی شروع شد!");
                // Me must be set before the hand-off, because the main window receives this same
                // client.
                _client.Me = _isHost ? info.Player1 : info.Player2;
                // This is set before Hide and Close so that OnClosed skips disposing the client.
                _transferredToGame = true;
                AppendLog($"✅ Me: slot={_client.Me.Slot}, userId={_client.Me.UserId} (isHost={_isHost})");

                var mainWindow = Owner as MainWindow;
                if (mainWindow != null)
                {
                    Hide();
                    // The call is not awaited. The window is hidden first, and Close is queued at
                    // Background priority so it runs after the current dispatcher work.
                    mainWindow.EnterOnlineMiniGameAsync(_client, info);
                    Dispatcher.BeginInvoke(new Action(() => Close()), DispatcherPriority.Background);
                    return;
                }
                else
                {
                    MessageBox.Show("خطا: پنجره اصلی پیدا نشد.", "خطا", MessageBoxButton.OK, MessageBoxImage.Error);
                    Close();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("خطا در شروع بازی: " + ex.Message, "خطا", MessageBoxButton.OK, MessageBoxImage.Error);
                Close();
            }
        }

        private void AppendLog(string msg)
        {
            // Each entry is preceded by a newline and a 24-hour timestamp, for example
            // "\n[14:05:09] message".
            StatusText.Text += $"\n[{DateTime.Now:HH:mm:ss}] {msg}";
        }

        /// <summary>
        /// The client is disposed only when it was never handed to a game. Disposal errors are
        /// ignored while the window closes.
        /// </summary>
        private async void OnClosed(object sender, EventArgs e)
        {
            if (_transferredToGame) return;
            try { await _client.DisposeAsync(); } catch { }
        }
    }
}
