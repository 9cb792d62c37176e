/*
 * Holds the logging settings as a tree of bindable objects: BaseConfiguration owns a
 * LoggerConfiguration, which owns one file setting and one email setting, and the email setting
 * owns a credential object. Every setter goes through SetProperty, which raises PropertyChanged on
 * the object that owns the field, and only when EqualityComparer<T>.Default finds the new value
 * different. A change deep in the tree, such as a new FileName, is therefore heard only on
 * FileLoggerConfiguration. Listeners on a parent hear only when a whole child object is swapped.
 * Every field starts initialised, so a new instance has no null child.
 */
using Serilog;

namespace ClientCoreEx.Configuration
{
    /// <summary>
    /// Settings shared by every client: the file and email loggers. Saved in the same file as the
    /// client's own settings.
    /// </summary>
    public class BaseConfiguration : NotifyPropertyChangedEx
    {
        private LoggerConfiguration loggerConfiguration = new LoggerConfiguration();

        /// <summary>
        /// None of these classes overrides Equals, so child objects compare by reference: assigning
        /// the same instance again raises nothing, while assigning a different instance raises
        /// PropertyChanged even if its contents are equal.
        /// </summary>
        public LoggerConfiguration LoggerConfiguration
        {
            get { return loggerConfiguration; }
            set { SetProperty(ref loggerConfiguration, value); }
        }
    }

    public class LoggerConfiguration : NotifyPropertyChangedEx
    {
        private FileLoggerConfiguration fileLoggerConfiguration = new FileLoggerConfiguration();
        private EmailLoggerConfiguration emailLoggerConfiguration = new EmailLoggerConfiguration();

        public FileLoggerConfiguration FileLoggerConfiguration
        {
            get { return fileLoggerConfiguration; }
            set { SetProperty(ref fileLoggerConfiguration, value); }
        }

        public EmailLoggerConfiguration EmailLoggerConfiguration
        {
            get { return emailLoggerConfiguration; }
            set { SetProperty(ref emailLoggerConfiguration, value); }
        }
    }

    public class FileLoggerConfiguration : NotifyPropertyChangedEx
    {
        private string fileName = "Client.log";
        private RollingInterval rollingInterval = RollingInterval.Day;

        /// <summary>
        /// Strings compare by value, so setting a string equal to the current one raises no
        /// PropertyChanged, even when it is a different string instance.
        /// </summary>
        public string FileName
        {
            get { return fileName; }
            set { SetProperty(ref fileName, value); }
        }

        public RollingInterval RollingInterval
        {
            get { return rollingInterval; }
            set { SetProperty(ref rollingInterval, value); }
        }
    }

    public class EmailLoggerConfiguration : NotifyPropertyChangedEx
    {
        private string fromEmail = "YOUR_FROM_EMAIL";
        private string toEmail = "YOUR_TO_EMAIL";
        private string mailServer = "YOUR_MAIL_SERVER";
        private string mailSubject = "YOUR_MAIL_SUBJECT";
        private NetworkCredentialConfiguration networkCredential = new NetworkCredentialConfiguration();

        public string FromEmail
        {
            get { return fromEmail; }
            set { SetProperty(ref fromEmail, value); }
        }

        public string ToEmail
        {
            get { return toEmail; }
            set { SetProperty(ref toEmail, value); }
        }

        public string MailServer
        {
            get { return mailServer; }
            set { SetProperty(ref mailServer, value); }
        }

        public string MailSubject
        {
            get { return mailSubject; }
            set { SetProperty(ref mailSubject, value); }
        }

        public NetworkCredentialConfiguration NetworkCredential
        {
            get { return networkCredential; }
            set { SetProperty(ref networkCredential, value); }
        }
    }

    public class NetworkCredentialConfiguration : NotifyPropertyChangedEx
    {
        private string userName = "YOUR_MAIL_USER";
        private string secureStringOrPassword = "YOUR_MAIL_PASSWORD";

        public string UserName
        {
            get { return userName; }
            set { SetProperty(ref userName, value); }
        }

        public string SecureStringOrPassword
        {
            get { return secureStringOrPassword; }
            set { SetProperty(ref secureStringOrPassword, value); }
        }
    }
}
