/*
 * Runs a one-to-one chat window for a single friend: it loads the message history through
 * AuthClient, draws it as bubbles, sends text, and records and uploads voice clips through the
 * recorder and voice-message services. The history loads once when the window loads. After that, a
 * DispatcherTimer polls it every two seconds, and a poll redraws only when the newest message id
 * is larger than the last one drawn. Boolean flags stop loads, text sends and uploads from
 * overlapping. The closing handler sets _closing first, and from then on every later handler,
 * callback and UI reset returns early. Each server call reads the auth token from the running App
 * at call time and stops with a status message if the token is blank.
 */
using GalmeLin.APP.Services;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Threading.Tasks;

namespace GalmeLin.APP
{
    public partial class PrivateMessageWindow : Window
    {
        private readonly AuthClient _authClient;
        private readonly VoiceRecorderService _voiceRecorder;
        private readonly VoiceMessageService _voiceMessageService;

        private readonly long _friendPublicUserId;
        private readonly string _friendUsername;

        /// <summary>
        /// Guards against re-entry. The timer ticks on the UI thread and the awaits resume there,
        /// so these flags are read and written on a single thread.
        /// </summary>
        private bool _loadingMessages;
        private bool _sendingText;
        private bool _voiceUploading;
        /// <summary>
        /// Set once, in the closing handler, and never cleared.
        /// </summary>
        private bool _closing;

        private readonly DispatcherTimer _messageRefreshTimer;
        /// <summary>
        /// Id of the final item in the last list that was drawn, or 0 if that list was empty.
        /// Background polls compare against it to decide whether to redraw.
        /// </summary>
        private long _lastRenderedMessageId;

        public PrivateMessageWindow(
            long friendPublicUserId,
            string friendUsername)
        {
            // The id is checked before InitializeComponent, so an id of zero or less throws before
            // any control is built.
            if (friendPublicUserId <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(friendPublicUserId));
            }

            InitializeComponent();

            _friendPublicUserId = friendPublicUserId;
            // A blank name falls back to a fixed label. Any other name is trimmed and then used
            // for the title and the header.
            _friendUsername = string.IsNullOrWhiteSpace(friendUsername) ? "کاربر" : friendUsername.Trim();
            Title = "پیام خصوصی - " + _friendUsername;
            FriendUsernameTextBlock.Text = _friendUsername;
            FriendPublicIdTextBlock.Text = "شناسه عمومی: " + friendPublicUserId;

            _authClient = new AuthClient();

            _voiceRecorder = new VoiceRecorderService();
            _voiceMessageService = new VoiceMessageService(new RoomClient());

            // The timer is created stopped. Only the Loaded handler starts it, after the first
            // load.
            _messageRefreshTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(2)
            };

            _messageRefreshTimer.Tick += MessageRefreshTimer_Tick;

            _voiceRecorder.DurationChanged += VoiceRecorder_DurationChanged;
            _voiceRecorder.RecordingError += VoiceRecorder_RecordingError;

            Loaded += PrivateMessageWindow_Loaded;

            // Puts the voice controls into their idle state. _voiceUploading is still false here,
            // so every input starts enabled.
            ResetVoiceUi();
        }

        /// <summary>
        /// A null friend becomes id 0, and the chained constructor rejects id 0 with
        /// ArgumentOutOfRangeException before this body runs.
        /// </summary>
        public PrivateMessageWindow(
            FriendListItemClient friend)
            : this(
                friend?.PublicUserId ?? 0,
                friend?.Username ?? string.Empty)
        {
            if (friend == null)
            {
                throw new ArgumentNullException(nameof(friend));
            }
        }

        private async void PrivateMessageWindow_Loaded(
            object sender,
            RoutedEventArgs e)
        {
            // The first load is a foreground load: it shows progress and count statuses and always
            // scrolls to the end.
            await LoadMessagesAsync();

            // Polling starts only if the window did not begin closing during the awaited load.
            if (!_closing)
            {
                _messageRefreshTimer.Start();
            }
        }

        /// <summary>
        /// If a tick arrives while an earlier load is still awaiting, it returns at once through
        /// _loadingMessages, so slow requests never pile up.
        /// </summary>
        private async void MessageRefreshTimer_Tick(object sender, EventArgs e)
        {
            await LoadMessagesAsync(backgroundRefresh: true);
        }

        /// <summary>
        /// Fetches the whole history and decides whether to redraw it. A foreground call always
        /// redraws, scrolls and sets a status. A background call redraws only when there is a new
        /// message and stays quiet except for errors.
        /// </summary>
        private async Task LoadMessagesAsync(bool backgroundRefresh = false)
        {
            if (_loadingMessages || _closing)
            {
                return;
            }

            // This check also runs on background ticks, so while the session is missing the same
            // status is set again every two seconds.
            if (Application.Current is not App app ||
                string.IsNullOrWhiteSpace(app.AuthToken))
            {
                SetStatus("نشست کاربر معتبر نیست.");
                return;
            }

            try
            {
                // The flag is set inside the try, so the finally clears it on every exit,
                // including the early return on failure.
                _loadingMessages = true;

                if (!backgroundRefresh)
                {
                    SetStatus("در حال دریافت پیام\u200Cها...");
                }

                PrivateMessagesClientResult result =
                    await _authClient.GetPrivateMessagesAsync(
                        app.AuthToken,
                        _friendPublicUserId);

                if (!result.IsSuccess)
                {
                    SetStatus(string.IsNullOrWhiteSpace(result.Error)
                        ? "دریافت پیام\u200Cها ناموفق بود."
                        : result.Error);
                    return;
                }

                // The newest id is taken from the final list item, and an empty list gives 0.
                long lastMessageId =
                    result.Messages.Count == 0
                        ? 0
                        : result.Messages[^1].Id;

                // Example: if 41 was last drawn and the fetch ends at 42, the list is redrawn. If
                // it still ends at 41, a background tick leaves the panel alone. If it comes back
                // empty, 0 is not greater than 41, so nothing is redrawn either.
                bool hasNewMessage =
                    lastMessageId > _lastRenderedMessageId;

                if (!backgroundRefresh || hasNewMessage)
                {
                    // This is measured before RenderMessages replaces the children, so it reflects
                    // where the user was in the old content. Being within 24 px of the bottom
                    // counts as being at the bottom. Example: with ScrollableHeight 500, an offset
                    // of 480 is at least 476 and scrolls, while 400 keeps the reader's place.
                    bool shouldAutoScroll =
                        MessagesScrollViewer.ScrollableHeight <= 0 ||
                        MessagesScrollViewer.VerticalOffset >=
                        MessagesScrollViewer.ScrollableHeight - 24;

                    RenderMessages(result.Messages);

                    // Updated only after a redraw, so a skipped background poll leaves the
                    // baseline unchanged.
                    _lastRenderedMessageId = lastMessageId;

                    if (!backgroundRefresh || shouldAutoScroll)
                    {
                        ScrollToEnd();
                    }
                }

                // Background polls skip this, so they do not overwrite a status such as the one
                // set after a successful send.
                if (!backgroundRefresh)
                {
                    SetStatus(result.Messages.Count == 0
                        ? "هنوز پیامی ارسال نشده است."
                        : $"{result.Messages.Count} پیام اخیر");
                }
            }
            catch (Exception ex)
            {
                // Failures in background polls are also logged and shown here. There is no retry
                // other than the next tick.
                AppLogger.Error(
                    "Private message history load failed.",
                    "SOCIAL",
                    ex);

                SetStatus("خطایی هنگام دریافت پیام\u200Cها رخ داد.");
            }
            finally
            {
                _loadingMessages = false;
            }
        }

        /// <summary>
        /// Rebuilds the whole panel from the given list each time, without patching it. A null or
        /// empty list shows a single centred placeholder instead of bubbles.
        /// </summary>
        private void RenderMessages(List<PrivateMessageClient> messages)
        {
            MessagesPanel.Children.Clear();

            if (messages == null || messages.Count == 0)
            {
                MessagesPanel.Children.Add(new TextBlock
                {
                    Text = "هنوز پیامی بین شما وجود ندارد.",
                    Foreground = new SolidColorBrush(
                        Color.FromArgb(180, 255, 255, 255)),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    TextAlignment = TextAlignment.Center,
                    Margin = new Thickness(10, 20, 10, 20)
                });

                return;
            }

            // The signed-in user's public id decides which messages count as the user's own. It
            // falls back to 0 when the App instance is unavailable.
            long currentPublicUserId =
                (Application.Current as App)?.CurrentPublicUserId ?? 0;

            foreach (PrivateMessageClient message in messages)
            {
                // Own messages are labelled with a fixed word for "you" instead of the sender's
                // name. They are also placed on the right and tinted blue.
                bool isMine = message.SenderPublicUserId == currentPublicUserId;

                MessagesPanel.Children.Add(
                    CreateMessageBubble(
                        message: message.Message,
                        username: isMine ? "شما" : message.SenderUsername,
                        createdAt: message.CreatedAt,
                        isMine: isMine));
            }
        }

        /// <summary>
        /// Builds one bubble with the name, the text and the time stacked right-to-left. Width is
        /// capped at 520 and a blank name falls back to a default label.
        /// </summary>
        private Border CreateMessageBubble(
            string message,
            string username,
            DateTime createdAt,
            bool isMine)
        {
            var bubble = new Border
            {
                Margin = new Thickness(8, 4, 8, 4),
                Padding = new Thickness(10, 8, 10, 8),
                CornerRadius = new CornerRadius(10),
                MaxWidth = 520,
                HorizontalAlignment = isMine
                    ? HorizontalAlignment.Right
                    : HorizontalAlignment.Left,
                Background = isMine
                    ? new SolidColorBrush(
                        Color.FromRgb(65, 95, 165))
                    : new SolidColorBrush(
                        Color.FromRgb(38, 46, 60))
            };

            var stack = new StackPanel
            {
                FlowDirection = System.Windows.FlowDirection.RightToLeft
            };

            stack.Children.Add(new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(username)
                    ? "کاربر"
                    : username,
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.White
            });

            stack.Children.Add(new TextBlock
            {
                Text = message ?? string.Empty,
                Foreground = Brushes.White,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 5, 0, 0)
            });

            // ToLocalTime treats an Unspecified kind as UTC and leaves a Local kind unchanged. In
            // a .NET custom format, "/" is replaced by the current culture's date separator. The
            // time line is switched to left-to-right so the digits keep their order inside the
            // right-to-left stack.
            stack.Children.Add(new TextBlock
            {
                Text = createdAt
                    .ToLocalTime()
                    .ToString("yyyy/MM/dd HH:mm"),
                Foreground = new SolidColorBrush(
                    Color.FromArgb(175, 255, 255, 255)),
                FontSize = 10,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 5, 0, 0),
                FlowDirection = System.Windows.FlowDirection.LeftToRight
            });

            bubble.Child = stack;

            return bubble;
        }

        private async void SendButton_Click(
            object sender,
            RoutedEventArgs e)
        {
            await SendTextMessageAsync();
        }

        /// <summary>
        /// Every Enter press sends, with or without modifiers, and is marked handled so the TextBox
        /// does not process it. Any other key reaches the TextBox normally.
        /// </summary>
        private async void MessageTextBox_KeyDown(
            object sender,
            System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key != System.Windows.Input.Key.Enter)
            {
                return;
            }

            e.Handled = true;

            await SendTextMessageAsync();
        }

        /// <summary>
        /// Validates the trimmed text, sends it, clears the box and reloads the history in the
        /// foreground. Inputs stay disabled for the whole request.
        /// </summary>
        private async Task SendTextMessageAsync()
        {
            if (_sendingText || _closing)
            {
                return;
            }

            string message =
                MessageTextBox.Text?.Trim() ?? string.Empty;

            if (string.IsNullOrWhiteSpace(message))
            {
                return;
            }

            // The limit is measured after trimming and in UTF-16 code units. For example, 302
            // characters with 5 leading spaces become 297 and pass.
            if (message.Length > 300)
            {
                SetStatus("پیام نمی\u200Cتواند بیشتر از 300 کاراکتر باشد.");
                return;
            }

            if (Application.Current is not App app ||
                string.IsNullOrWhiteSpace(app.AuthToken))
            {
                SetStatus("نشست کاربر معتبر نیست.");
                return;
            }

            try
            {
                // Together with the disabled controls, the flag stops a click and an Enter press
                // from sending the same text twice.
                _sendingText = true;

                MessageTextBox.IsEnabled = false;
                SendButton.IsEnabled = false;

                SetStatus("در حال ارسال پیام...");

                PrivateMessageClientResult result =
                    await _authClient.SendPrivateMessageAsync(
                        app.AuthToken,
                        _friendPublicUserId,
                        message);

                if (!result.IsSuccess)
                {
                    SetStatus(string.IsNullOrWhiteSpace(result.Error)
                        ? "ارسال پیام ناموفق بود."
                        : result.Error);

                    return;
                }

                // The box is cleared only on success, so the text of a failed send stays there for
                // a retry.
                MessageTextBox.Clear();

                // If a background load is already running, this call returns at once. The new
                // message then appears on the next tick, and the status below replaces any count
                // status.
                await LoadMessagesAsync();

                SetStatus("پیام با موفقیت ارسال شد.");
            }
            catch (Exception ex)
            {
                AppLogger.Error(
                    "Private message send failed.",
                    "SOCIAL",
                    ex);

                SetStatus("ارسال پیام با خطا مواجه شد.");
            }
            finally
            {
                _sendingText = false;

                // Inputs are re-enabled and focus is restored only while the window stays open.
                if (!_closing)
                {
                    MessageTextBox.IsEnabled = true;
                    SendButton.IsEnabled = true;
                    MessageTextBox.Focus();
                }
            }
        }

        /// <summary>
        /// Acts as a toggle: a click while idle starts recording, and a click while a clip is
        /// pending stops it and uploads it. The upload is fire-and-forget, and the called method
        /// reports its own errors.
        /// </summary>
        private void VoiceRecordButton_Click(
            object sender,
            RoutedEventArgs e)
        {
            if (_closing || _voiceUploading)
            {
                return;
            }

            // A clip the 60 s limit stopped is sent as a stopped one is.
            if (_voiceRecorder.HasPendingRecording)
            {
                _ = StopAndUploadVoiceAsync();
                return;
            }

            if (Application.Current is not App app ||
                string.IsNullOrWhiteSpace(app.AuthToken))
            {
                SetVoiceStatus("نشست کاربر معتبر نیست.");
                return;
            }

            try
            {
                _voiceRecorder.StartRecording();

                // While recording, text input is disabled, so only the voice clip can be sent
                // until it is stopped or cancelled.
                VoiceRecordButton.Content = "■ توقف و ارسال";
                VoiceCancelButton.IsEnabled = true;
                MessageTextBox.IsEnabled = false;
                SendButton.IsEnabled = false;

                SetVoiceStatus("در حال ضبط...");
                SetStatus("در حال ضبط پیام صوتی...");
            }
            catch (Exception ex)
            {
                AppLogger.Error(
                    "Private voice recording start failed.",
                    "SOCIAL",
                    ex);

                // If the recorder fails to start, the controls return to idle so the user can try
                // again.
                ResetVoiceUi();

                SetVoiceStatus("شروع ضبط ناموفق بود.");
                SetStatus("میکروفون یا سرویس ضبط صدا در دسترس نیست.");
            }
        }

        private async void VoiceCancelButton_Click(
            object sender,
            RoutedEventArgs e)
        {
            if (_closing)
            {
                return;
            }

            try
            {
                // A click with nothing pending only resets the UI and shows the cancelled status.
                if (_voiceRecorder.HasPendingRecording)
                {
                    await _voiceRecorder.CancelRecordingAsync();
                }

                SetVoiceStatus("ضبط لغو شد.");
                SetStatus("ضبط صدا لغو شد.");
            }
            catch (Exception ex)
            {
                AppLogger.Error(
                    "Private voice recording cancel failed.",
                    "SOCIAL",
                    ex);

                SetVoiceStatus("لغو ضبط ناموفق بود.");
                SetStatus("لغو ضبط صدا با خطا مواجه شد.");
            }
            finally
            {
                ResetVoiceUi();
            }
        }

        /// <summary>
        /// Stops the recorder, checks that the file exists, is valid, has an allowed duration and
        /// size, and that a token is present, then uploads it. Every exit shows a status, and the
        /// finally deletes the temporary file whenever a path came back.
        /// </summary>
        private async Task StopAndUploadVoiceAsync()
        {
            if (_voiceUploading ||
                _closing ||
                !_voiceRecorder.HasPendingRecording)
            {
                return;
            }

            // Declared outside the try so the finally can delete the file on every path, including
            // failed checks and exceptions.
            string? filePath = null;

            try
            {
                filePath = await _voiceRecorder.StopRecordingAsync();

                if (string.IsNullOrWhiteSpace(filePath))
                {
                    SetVoiceStatus("فایل ضبط\u200Cشده پیدا نشد.");
                    SetStatus("فایل ضبط\u200Cشده ایجاد نشد.");
                    return;
                }

                if (!_voiceRecorder.ValidateRecording(
                        filePath,
                        out TimeSpan duration,
                        out long fileSize,
                        out string? validationError))
                {
                    SetVoiceStatus("فایل صوتی معتبر نیست.");
                    SetStatus(string.IsNullOrWhiteSpace(validationError)
                        ? "فایل صوتی معتبر نیست."
                        : validationError);

                    return;
                }

                // The duration must be above zero and at most 60 s, so a clip of exactly 60 s is
                // accepted.
                if (duration <= TimeSpan.Zero ||
                    duration > TimeSpan.FromSeconds(60))
                {
                    SetVoiceStatus("مدت ضبط نامعتبر است.");
                    SetStatus("مدت ضبط صوت معتبر نیست.");
                    return;
                }

                // The file must be larger than 44 bytes and at most 5 × 1024 × 1024 = 5,242,880
                // bytes.
                if (fileSize <= 44 ||
                    fileSize > 5L * 1024L * 1024L)
                {
                    SetVoiceStatus("حجم فایل نامعتبر است.");
                    SetStatus("حجم فایل صوتی معتبر نیست.");
                    return;
                }

                if (Application.Current is not App currentApp ||
                    string.IsNullOrWhiteSpace(currentApp.AuthToken))
                {
                    SetVoiceStatus("نشست نامعتبر است.");
                    SetStatus("نشست کاربر معتبر نیست.");
                    return;
                }

                // Set only after every check has passed, so early returns leave it false.
                _voiceUploading = true;

                VoiceRecordButton.IsEnabled = false;
                VoiceCancelButton.IsEnabled = false;
                MessageTextBox.IsEnabled = false;
                SendButton.IsEnabled = false;

                SetVoiceStatus("در حال ارسال پیام صوتی...");
                SetStatus("در حال ارسال پیام صوتی...");

                VoiceMessageSendResult sendResult =
                    await _voiceMessageService.UploadAsync(
                        filePath: filePath,
                        authToken: currentApp.AuthToken,
                        recipientUserId: _friendPublicUserId);


                // On failure the server's message is shown when one is given, otherwise a fixed
                // one. The file is still deleted by the finally.
                if (!sendResult.Success)
                {
                    SetVoiceStatus("ارسال ناموفق بود.");
                    SetStatus(
                        string.IsNullOrWhiteSpace(sendResult.Error)
                            ? "ارسال پیام صوتی ناموفق بود."
                            : sendResult.Error);

                    return;
                }

                AppLogger.Info(
                    "Private voice uploaded. " +
                    $"RecipientPublicUserId={_friendPublicUserId}, " +
                    $"VoiceMessageId={sendResult.VoiceMessageId}, " +
                    $"DurationMs={sendResult.DurationMs}, " +
                    $"FileSize={sendResult.FileSize}",
                    "SOCIAL");

                SetVoiceStatus("پیام صوتی ارسال شد.");
                SetStatus("پیام صوتی با موفقیت ارسال شد.");
            }
            catch (OperationCanceledException)
            {
                SetVoiceStatus("ارسال لغو شد.");
                SetStatus("ارسال پیام صوتی لغو شد.");
            }
            catch (Exception ex)
            {
                AppLogger.Error(
                    "Private voice upload failed.",
                    "SOCIAL",
                    ex);

                SetVoiceStatus("خطا در ارسال.");
                SetStatus("ارسال پیام صوتی با خطا مواجه شد.");
            }
            finally
            {
                // Cleared before ResetVoiceUi runs below, which is why that reset enables the
                // controls again instead of keeping them disabled.
                _voiceUploading = false;

                if (!string.IsNullOrWhiteSpace(filePath))
                {
                    _voiceRecorder.CleanupTemporaryFile(filePath);
                }

                if (!_closing)
                {
                    ResetVoiceUi();
                }
            }
        }

        /// <summary>
        /// The recorder event is marshalled to the UI thread with Dispatcher.InvokeAsync before it
        /// touches any control. The mm\:ss format shows, for example, 75 s as 01:15.
        /// </summary>
        private void VoiceRecorder_DurationChanged(
            object sender,
            TimeSpan duration)
        {
            if (_closing || Dispatcher.HasShutdownStarted)
            {
                return;
            }

            Dispatcher.InvokeAsync(() =>
            {
                SetVoiceStatus($"در حال ضبط: {duration:mm\\:ss}");
            });
        }

        /// <summary>
        /// Runs on the UI thread: logs the recorder's exception, returns the controls to idle and
        /// shows an error in both status lines.
        /// </summary>
        private void VoiceRecorder_RecordingError(
            object sender,
            Exception exception)
        {
            if (_closing ||
                Dispatcher.HasShutdownStarted)
            {
                return;
            }

            Dispatcher.InvokeAsync(() =>
            {
                AppLogger.Error(
                    "Private voice recorder error.",
                    "SOCIAL",
                    exception);

                ResetVoiceUi();

                SetVoiceStatus("خطا در ضبط صدا.");
                SetStatus("خطا در ضبط پیام صوتی.");
            });
        }

        /// <summary>
        /// Returns the record button, the cancel button and text input to idle. While an upload is
        /// in progress the inputs stay disabled because they follow !_voiceUploading.
        /// </summary>
        private void ResetVoiceUi()
        {
            if (_closing)
            {
                return;
            }

            VoiceRecordButton.IsEnabled = !_voiceUploading;
            VoiceRecordButton.Content = "🎙 ضبط صدا";
            VoiceCancelButton.IsEnabled = false;

            MessageTextBox.IsEnabled = !_voiceUploading;
            SendButton.IsEnabled = !_voiceUploading;

            SetVoiceStatus("آماده ضبط");
        }

        /// <summary>
        /// A blank text falls back to the idle label, so the voice line is never left empty.
        /// </summary>
        private void SetVoiceStatus(string text)
        {
            VoiceStateTextBlock.Text =
                string.IsNullOrWhiteSpace(text)
                    ? "آماده ضبط"
                    : text;
        }

        /// <summary>
        /// A blank text clears the status line instead of showing whitespace.
        /// </summary>
        private void SetStatus(string text)
        {
            if (StatusTextBlock != null)
            {
                StatusTextBlock.Text =
                    string.IsNullOrWhiteSpace(text)
                        ? string.Empty
                        : text;
            }
        }

        private void ScrollToEnd()
        {
            if (_closing)
            {
                return;
            }

            // Queued at Background priority so it runs after layout has measured the new bubbles.
            // Otherwise ScrollableHeight would still describe the old content. _closing is checked
            // again because the window may start closing before the queued action runs.
            Dispatcher.BeginInvoke(
                new Action(() =>
                {
                    if (!_closing)
                    {
                        MessagesScrollViewer.ScrollToEnd();
                    }
                }),
                DispatcherPriority.Background);
        }

        /// <summary>
        /// Sets _closing first so that queued callbacks and late await continuations stop changing
        /// the UI. Each cleanup step has its own try, so a failure in one still lets the others
        /// run. The close itself is never cancelled.
        /// </summary>
        private void PrivateMessageWindow_Closing(
            object sender,
            System.ComponentModel.CancelEventArgs e)
        {
            _closing = true;

            try
            {
                _messageRefreshTimer.Stop();
                _messageRefreshTimer.Tick -= MessageRefreshTimer_Tick;
            }
            catch (Exception ex)
            {
                AppLogger.Warning(
                    "Private message refresh timer cleanup failed. " +
                    $"Error='{ex.Message}'",
                    "SOCIAL");
            }

            try
            {
                // Only an active recording is cancelled. The cancel task is not awaited, and the
                // recorder is disposed right after.
                if (_voiceRecorder.IsRecording)
                {
                    _ = _voiceRecorder.CancelRecordingAsync();
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error(
                    "Private message voice cleanup failed.",
                    "SOCIAL",
                    ex);
            }

            try
            {
                // Handlers are detached before Dispose so the recorder cannot call into this
                // window while it shuts down.
                _voiceRecorder.DurationChanged -= VoiceRecorder_DurationChanged;
                _voiceRecorder.RecordingError -= VoiceRecorder_RecordingError;

                _voiceRecorder.Dispose();
            }
            catch (Exception ex)
            {
                AppLogger.Error(
                    "Private message voice recorder dispose failed.",
                    "SOCIAL",
                    ex);
            }
        }
    }
}
