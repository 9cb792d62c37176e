// Stand-in for the MaterialDesignThemes package (MaterialDesignThemes.Wpf): the Snackbar and its
// message queue.
using System;
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace MaterialDesignThemes.Wpf
{
    /// <summary>
    /// Holds the messages waiting to be shown by the Snackbar that uses it.
    /// </summary>
    public class SnackbarMessageQueue
    {
        internal readonly ConcurrentQueue<object> Messages = new ConcurrentQueue<object>();

        internal event Action MessageEnqueued;

        public void Enqueue(object content)
        {
            Messages.Enqueue(content);
            MessageEnqueued?.Invoke();
        }
    }

    /// <summary>
    /// Shows each message of its queue for a few seconds, one after another.
    /// </summary>
    public class Snackbar : ContentControl
    {
        public static readonly DependencyProperty MessageQueueProperty = DependencyProperty.Register(
            nameof(MessageQueue), typeof(SnackbarMessageQueue), typeof(Snackbar),
            new PropertyMetadata(null, MessageQueuePropertyChanged));

        private readonly DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };

        public Snackbar()
        {
            Visibility = Visibility.Collapsed;
            timer.Tick += (s, e) =>
            {
                timer.Stop();
                Visibility = Visibility.Collapsed;
                ShowNext();
            };
        }

        public SnackbarMessageQueue MessageQueue
        {
            get { return (SnackbarMessageQueue)GetValue(MessageQueueProperty); }
            set { SetValue(MessageQueueProperty, value); }
        }

        private static void MessageQueuePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var snackbar = (Snackbar)d;
            if (e.OldValue is SnackbarMessageQueue oldQueue) oldQueue.MessageEnqueued -= snackbar.OnMessageEnqueued;
            if (e.NewValue is SnackbarMessageQueue newQueue) newQueue.MessageEnqueued += snackbar.OnMessageEnqueued;
        }

        private void OnMessageEnqueued()
        {
            Dispatcher.BeginInvoke(new Action(ShowNext));
        }

        private void ShowNext()
        {
            if (timer.IsEnabled || MessageQueue == null || !MessageQueue.Messages.TryDequeue(out var message)) return;
            // The message is shown as its ToString text, unlike MaterialDesignThemes, whose
            // Snackbar presents the content object itself, so a control enqueued here shows only
            // that text.
            Content = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(0x32, 0x32, 0x32)),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(16, 8, 16, 8),
                Margin = new Thickness(8),
                Child = new TextBlock { Text = message?.ToString(), Foreground = Brushes.White }
            };
            Visibility = Visibility.Visible;
            timer.Start();
        }
    }
}
