/*
 * Shows toast windows stacked upward from the bottom-right of the work area, at most three at
 * once, through one lazily created instance. Show packs its arguments into a PendingToast and
 * hands it to the UI thread, where ShowInternal prunes closed windows and either displays the
 * toast or queues it. When a toast closes, its handler removes it, shows the next queued toast and
 * animates the rest into their slots. One lock guards the visible list and the queue, and these
 * nested calls re-enter it on the UI thread.
 */
using System.Windows;
using System.Windows.Media.Animation;

namespace GalmeLin.APP.Services;

/// <summary>
/// Service that shows toast popups in the bottom-right corner of
/// the primary screen. Multiple toasts stack vertically with a small gap.
///
/// Designed to be called from any thread — internally posts back to the UI
/// thread via Dispatcher.BeginInvoke. If no Application.Current is present
/// (e.g., during early startup), the call is silently dropped.
///
/// Usage:
///   ToastNotificationService.Instance.Show("💬", "پیام جدید", "سلام دنیا!");
/// </summary>
public sealed class ToastNotificationService
{
    /// <summary>
    /// Double-checked lazy creation: the unlocked read skips the lock once the instance exists, and
    /// ??= inside the lock keeps two threads from each creating one.
    /// </summary>
    private static ToastNotificationService? _instance;
    private static readonly object _initLock = new();

    public static ToastNotificationService Instance
    {
        get
        {
            if (_instance is not null) return _instance;
            lock (_initLock)
            {
                _instance ??= new ToastNotificationService();
            }
            return _instance;
        }
    }

    /// <summary>
    /// _visible is ordered by slot, with index 0 lowest and each later index one slot higher;
    /// _queue holds toasts waiting for a free slot.
    /// </summary>
    private readonly List<ToastNotificationWindow> _visible = new();
    private readonly Queue<PendingToast> _queue = new();
    private readonly object _lock = new();

    /// <summary>
    /// Layout in device-independent units; each slot is ToastHeight plus Spacing, 122 units tall.
    /// </summary>
    private const int MaxVisible = 3;
    private const double ToastHeight = 110;
    private const double ToastWidth = 380;
    private const double Spacing = 12;
    private const double MarginRight = 12;
    private const double MarginBottom = 12;

    private ToastNotificationService() { }

    /// <summary>
    /// Show a new toast popup. If there are already MaxVisible toasts on screen,
    /// the new one is queued and shown after one of them is dismissed.
    /// </summary>
    public void Show(string icon, string title, string message,
                     string accentColor = "#2563EB", TimeSpan? duration = null)
    {
        var pending = new PendingToast
        {
            Icon = icon,
            Title = title,
            Message = message,
            AccentColor = accentColor,
            Duration = duration ?? TimeSpan.FromSeconds(5)
        };

        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null) return;

        // Runs directly when already on the UI thread and otherwise posts asynchronously.
        if (dispatcher.CheckAccess())
            ShowInternal(pending);
        else
            dispatcher.BeginInvoke(() => ShowInternal(pending));
    }

    private void ShowInternal(PendingToast pending)
    {
        lock (_lock)
        {
            // Prune closed windows.
            _visible.RemoveAll(w =>
            {
                // A window with no PresentationSource is no longer displayed, and any exception
                // during the check also counts it as gone.
                try
                {
                    return w is null || PresentationSource.FromVisual(w) is null;
                }
                catch
                {
                    return true;
                }
            });

            // With three toasts already up, a fourth waits in the queue until a Closed handler
            // frees a slot.
            if (_visible.Count >= MaxVisible)
            {
                _queue.Enqueue(pending);
                return;
            }

            ShowToast(pending);
        }
    }

    private void ShowToast(PendingToast pending)
    {
        try
        {
            var toast = new ToastNotificationWindow();

            // Compute position: bottom-right of the primary screen.
            var workArea = SystemParameters.WorkArea;
            var left = workArea.Right - ToastWidth - MarginRight;
            // Example with a work area right edge of 1920 and bottom of 1040: left is 1920 − 380 −
            // 12 = 1528, and the first toast's value is 1040 − 12 − 110 = 918, the second's 796
            // and the third's 674. This value is the toast's top edge, the same quantity
            // RepositionToastsInternal animates Window.Top to.
            var bottom = workArea.Bottom - MarginBottom - ToastHeight - _visible.Count * (ToastHeight + Spacing);

            // Takes _lock again, which works because Monitor locks are re-entrant on the same
            // thread. The next queued toast is placed using the count after removal, before
            // repositioning shifts the others down.
            toast.Closed += (_, _) =>
            {
                lock (_lock)
                {
                    _visible.Remove(toast);

                    // Show next queued toast if any.
                    if (_queue.Count > 0)
                    {
                        var next = _queue.Dequeue();
                        ShowToast(next);
                    }

                    // Reposition remaining toasts down.
                    RepositionToastsInternal();
                }
            };

            toast.Clicked += (_, _) =>
            {
                // If the toast is clicked, bring the main window forward.
                try
                {
                    var main = Application.Current?.MainWindow;
                    if (main is not null)
                    {
                        if (main.WindowState == WindowState.Minimized) main.WindowState = WindowState.Normal;
                        main.Activate();
                        main.Focus();
                    }
                }
                catch { }
            };

            // Added before showing, so positions computed for later toasts already count this one.
            _visible.Add(toast);
            toast.ShowToast(pending.Icon, pending.Title, pending.Message,
                            pending.AccentColor, pending.Duration, left, bottom);
        }
        catch (Exception ex)
        {
            // Failures are logged as a warning and not rethrown.
            AppLogger.Warning("Toast show failed: " + ex.Message, "NOTIFICATIONS");
        }
    }

    /// <summary>
    /// Animates each remaining toast to the top edge for its index over 220 ms with ease-out. For
    /// example, after the lowest toast closes, the former index 1 becomes index 0 and slides from
    /// 796 to 918.
    /// </summary>
    private void RepositionToastsInternal()
    {
        lock (_lock)
        {
            var workArea = SystemParameters.WorkArea;
            for (var i = 0; i < _visible.Count; i++)
            {
                var targetBottom = workArea.Bottom - MarginBottom - ToastHeight - i * (ToastHeight + Spacing);
                try
                {
                    var anim = new DoubleAnimation
                    {
                        To = targetBottom,
                        Duration = TimeSpan.FromMilliseconds(220),
                        EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                    };
                    _visible[i].BeginAnimation(Window.TopProperty, anim);
                }
                catch { }
            }
        }
    }

    /// <summary>
    /// Holds Show's arguments until a slot is free.
    /// </summary>
    private sealed class PendingToast
    {
        public string Icon { get; set; } = "🔔";
        public string Title { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
        public string AccentColor { get; set; } = "#2563EB";
        public TimeSpan Duration { get; set; } = TimeSpan.FromSeconds(5);
    }
}
