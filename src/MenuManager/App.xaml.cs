/*
 * Starts the application as a single instance and adds TLS 1.2 to outgoing connections. It sets a
 * global Serilog logger that writes every level asynchronously to a rolling file under a Logs
 * folder and emails Error events in batches. A CheckMenus argument switches startup into a menu
 * check and then queues shutdown. On exit the logger is flushed before the configuration is saved.
 * A converter shows integer prices as decimal amounts divided by 100.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows;
using MenuManager.ConfigurationEx;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Serilog.Sinks.Async;
using System.Net;
using MenuManager.Dialog;
using System.Net.NetworkInformation;
using System.Media;

namespace MenuManager
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private static Mutex mutex;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // Set false when another process already holds the mutex name, meaning a copy is
            // already running.
            bool isnew;
            // Kept in a field, so the mutex is held until the process ends and a later copy sees it.
            mutex = new Mutex(true, "UberMenus", out isnew);
            // Shutdown only queues the exit, so the second copy returns before doing any work.
            if (!isnew)
            {
                System.Windows.Application.Current.Shutdown();
                return;
            }

            // The |= adds TLS 1.2 to the protocols already enabled instead of replacing them.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;




            // The file name and rolling interval come from the stored client configuration. The
            // path is the application base directory plus a Logs subfolder.
            var loggerFileName = ClientEx.Configuration.LoggerConfiguration.FileLoggerConfiguration.FileName;
            var logFileRollingInterval = ClientEx.Configuration.LoggerConfiguration.FileLoggerConfiguration.RollingInterval;
            // Verbose lets every event reach the file sink, while the email sink keeps only Error
            // and above. The size limit is 1048576 × 1024 × 1 bytes, which is 1 GiB, and the file
            // is not rolled when it reaches that size.
            Serilog.Log.Logger = new LoggerConfiguration()
                                .MinimumLevel.Verbose()
                                .WriteTo.Async(
                                    c => c.File(AppDomain.CurrentDomain.BaseDirectory + @"\Logs\" +
                                    loggerFileName,
                                    rollingInterval: logFileRollingInterval,
                                    rollOnFileSizeLimit: false,
                                    fileSizeLimitBytes: 1048576 * 1024 * 1,
                                    buffered: false,
                                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}"
                                    ))
                                .WriteTo.Email(
                                    ClientEx.Configuration.LoggerConfiguration.EmailLoggerConfiguration.FromEmail,
                                    ClientEx.Configuration.LoggerConfiguration.EmailLoggerConfiguration.ToEmail,
                                    ClientEx.Configuration.LoggerConfiguration.EmailLoggerConfiguration.MailServer,
                                    networkCredential: new NetworkCredential(
                                        ClientEx.Configuration.LoggerConfiguration.EmailLoggerConfiguration.NetworkCredential.UserName,
                                        ClientEx.Configuration.LoggerConfiguration.EmailLoggerConfiguration.NetworkCredential.SecureStringOrPassword),
                                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level}] {Message}{NewLine}{Exception}",
                                    restrictedToMinimumLevel: LogEventLevel.Error,
                                    batchPostingLimit: 100,
                                    mailSubject: ClientEx.Configuration.LoggerConfiguration.EmailLoggerConfiguration.MailSubject
                                ).CreateLogger();


            try
            {
                // Both switches match whole arguments anywhere in the list, so their order does
                // not matter.
                if (e.Args.Length > 0 && e.Args.Contains("CheckMenus"))
                {
                    UberEatsMenusKitchenDialog.BuildCheck(e.Args.Contains("NoShowWindow"));
                    // Shutdown only queues the exit, so the startup message below is still logged
                    // in check mode.
                    Current.Shutdown();
                }
                Serilog.Log.Information("Starting Uber Eats Service Client.");
            }
            catch (Exception ex)
            {
                // An exception from the menu check or the startup log is recorded as fatal with
                // the store id and is not rethrown.
                Serilog.Log.Fatal(ex, "[" + ClientEx.Configuration.StoreId + "] Uber Eats Service Client terminated unexpectedly!");
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            base.OnExit(e);
            Serilog.Log.Information("Uber Eats Service Client Exit.");
            // Runs after the exit message, so the async file sink and the batched email sink
            // deliver it before the process ends.
            Serilog.Log.CloseAndFlush();
            ClientEx.SaveConfiguration();
        }

    }

    public class PriceConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is int data)
            {
                // The cast to decimal keeps the fraction that integer division would drop. For
                // example, 1999 gives 19.99 and 1250 gives 12.5. Any non-int value, including
                // null, converts to null.
                return Math.Round((decimal)data / 100, 2);
            }
            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The binding works one way only, so converting back from the view throws.
            throw new NotSupportedException();
        }
    }
}
