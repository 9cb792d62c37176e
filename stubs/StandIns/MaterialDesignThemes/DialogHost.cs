// Stand-in for the MaterialDesignThemes package (MaterialDesignThemes.Wpf), which the package
// registry does not serve. Only what the program uses: DialogHost, its sessions and events, and
// the Snackbar.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Threading;

[assembly: XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf")]

namespace MaterialDesignThemes.Wpf
{
    public delegate void DialogOpenedEventHandler(object sender, DialogOpenedEventArgs eventArgs);

    public delegate void DialogClosingEventHandler(object sender, DialogClosingEventArgs eventArgs);

    public class DialogOpenedEventArgs : EventArgs
    {
        public DialogOpenedEventArgs(DialogSession session)
        {
            Session = session;
        }

        public DialogSession Session { get; }
    }

    public class DialogClosingEventArgs : EventArgs
    {
        public DialogClosingEventArgs(DialogSession session, object parameter)
        {
            Session = session;
            Parameter = parameter;
        }

        public DialogSession Session { get; }

        public object Parameter { get; }
    }

    /// <summary>
    /// One showing of a dialog on a host; it ends when the dialog closes.
    /// </summary>
    public class DialogSession
    {
        private readonly DialogHost host;

        internal DialogSession(DialogHost host)
        {
            this.host = host;
        }

        public bool IsEnded { get; internal set; }

        public void Close()
        {
            Close(null);
        }

        public void Close(object parameter)
        {
            if (IsEnded) throw new InvalidOperationException("The dialog session has ended.");
            host.CloseSession(this, parameter);
        }
    }

    /// <summary>
    /// Shows dialog content above its own content, which takes no input while a dialog is open.
    /// </summary>
    public class DialogHost : ContentControl
    {
        private const string TemplateXaml =
            "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='ContentControl'>" +
            "<Grid>" +
            "<ContentPresenter Name='PART_Content' />" +
            "<Grid Name='PART_Overlay' Background='#80000000' Visibility='Collapsed'>" +
            "<Border Background='White' CornerRadius='4' Padding='16' HorizontalAlignment='Center' VerticalAlignment='Center'>" +
            "<ContentPresenter Name='PART_Dialog' />" +
            "</Border></Grid></Grid></ControlTemplate>";

        private static readonly List<DialogHost> LoadedHosts = new List<DialogHost>();

        public static readonly RoutedCommand CloseDialogCommand = new RoutedCommand();

        public static readonly DependencyProperty IdentifierProperty = DependencyProperty.Register(
            nameof(Identifier), typeof(object), typeof(DialogHost), new PropertyMetadata(null));

        private DialogSession currentSession;
        private TaskCompletionSource<object> currentTask;
        private DialogClosingEventHandler currentClosingHandler;

        public DialogHost()
        {
            Template = (ControlTemplate)XamlReader.Parse(TemplateXaml);
            Loaded += (s, e) =>
            {
                if (!LoadedHosts.Contains(this)) LoadedHosts.Add(this);
            };
            Unloaded += (s, e) => LoadedHosts.Remove(this);
            CommandBindings.Add(new CommandBinding(CloseDialogCommand,
                (s, e) => currentSession?.Close(e.Parameter),
                (s, e) => e.CanExecute = currentSession != null));
        }

        public object Identifier
        {
            get { return GetValue(IdentifierProperty); }
            set { SetValue(IdentifierProperty, value); }
        }

        public static Task<object> Show(object content, object dialogIdentifier)
        {
            return Show(content, dialogIdentifier, null, null);
        }

        public static Task<object> Show(object content, object dialogIdentifier,
            DialogOpenedEventHandler openedEventHandler, DialogClosingEventHandler closingEventHandler)
        {
            return FindHost(dialogIdentifier).ShowDialog(content, openedEventHandler, closingEventHandler);
        }

        public static void Close(object dialogIdentifier)
        {
            Close(dialogIdentifier, null);
        }

        public static void Close(object dialogIdentifier, object parameter)
        {
            var session = FindHost(dialogIdentifier).currentSession;
            if (session == null) throw new InvalidOperationException("The DialogHost is not open.");
            session.Close(parameter);
        }

        public static bool IsDialogOpen(object dialogIdentifier)
        {
            return FindHost(dialogIdentifier).currentSession != null;
        }

        private static DialogHost FindHost(object dialogIdentifier)
        {
            var hosts = LoadedHosts.Where(h => Equals(h.Identifier, dialogIdentifier)).ToList();
            if (hosts.Count == 0) throw new InvalidOperationException($"No loaded DialogHost has the Identifier '{dialogIdentifier}'.");
            if (hosts.Count > 1) throw new InvalidOperationException($"More than one DialogHost has the Identifier '{dialogIdentifier}'.");
            return hosts[0];
        }

        private Task<object> ShowDialog(object content, DialogOpenedEventHandler openedEventHandler,
            DialogClosingEventHandler closingEventHandler)
        {
            if (currentSession != null) throw new InvalidOperationException("The DialogHost is already open.");
            ApplyTemplate();
            var session = new DialogSession(this);
            currentSession = session;
            currentTask = new TaskCompletionSource<object>();
            currentClosingHandler = closingEventHandler;
            SetOpen(content);
            var task = currentTask.Task;
            // Raised once the content has been laid out and shown.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
            {
                if (!session.IsEnded) openedEventHandler?.Invoke(this, new DialogOpenedEventArgs(session));
            }));
            return task;
        }

        internal void CloseSession(DialogSession session, object parameter)
        {
            var task = currentTask;
            // The handler cannot keep the dialog open, because these event args have no Cancel,
            // unlike MaterialDesignThemes, where calling Cancel stops the close. Only the handler
            // passed to Show is raised here, whereas MaterialDesignThemes also raises the host's
            // DialogClosing event and closing callback.
            currentClosingHandler?.Invoke(this, new DialogClosingEventArgs(session, parameter));
            session.IsEnded = true;
            currentSession = null;
            currentTask = null;
            currentClosingHandler = null;
            SetOpen(null);
            CommandManager.InvalidateRequerySuggested();
            task.SetResult(parameter);
        }

        private void SetOpen(object content)
        {
            var isOpen = content != null;
            ((ContentPresenter)GetTemplateChild("PART_Dialog")).Content = content;
            ((UIElement)GetTemplateChild("PART_Overlay")).Visibility = isOpen ? Visibility.Visible : Visibility.Collapsed;
            ((UIElement)GetTemplateChild("PART_Content")).IsEnabled = !isOpen;
        }
    }
}
