// Stand-in for the Serilog.Sinks.Email package, which the package registry does not serve. Only
// the WriteTo.Email call the program makes: each batch of events goes out as one mail through
// System.Net.Mail.SmtpClient; Serilog's own batching collects the batches.
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Threading.Tasks;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting.Display;

namespace Serilog
{
    public static class LoggerConfigurationEmailExtensions
    {
        public static LoggerConfiguration Email(this LoggerSinkConfiguration loggerConfiguration,
            string fromEmail, string toEmail, string mailServer,
            ICredentialsByHost networkCredential = null,
            string outputTemplate = "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level}] {Message}{NewLine}{Exception}",
            LogEventLevel restrictedToMinimumLevel = LevelAlias.Minimum,
            int batchPostingLimit = 100,
            string mailSubject = "Log Email")
        {
            var sink = new EmailSink(fromEmail, toEmail, mailServer, networkCredential, mailSubject,
                new MessageTemplateTextFormatter(outputTemplate));
            return loggerConfiguration.Sink(sink, new BatchingOptions { BatchSizeLimit = batchPostingLimit }, restrictedToMinimumLevel);
        }
    }

    internal class EmailSink : IBatchedLogEventSink
    {
        private readonly string fromEmail;
        private readonly string toEmail;
        private readonly string mailServer;
        private readonly ICredentialsByHost networkCredential;
        private readonly string mailSubject;
        private readonly MessageTemplateTextFormatter formatter;

        public EmailSink(string fromEmail, string toEmail, string mailServer, ICredentialsByHost networkCredential,
            string mailSubject, MessageTemplateTextFormatter formatter)
        {
            this.fromEmail = fromEmail;
            this.toEmail = toEmail;
            this.mailServer = mailServer;
            this.networkCredential = networkCredential;
            this.mailSubject = mailSubject;
            this.formatter = formatter;
        }

        public async Task EmitBatchAsync(IReadOnlyCollection<LogEvent> batch)
        {
            var body = new StringWriter();
            foreach (var logEvent in batch)
            {
                formatter.Format(logEvent, body);
            }

            using (var client = new SmtpClient(mailServer) { Credentials = networkCredential })
            using (var message = new MailMessage(fromEmail, toEmail, mailSubject, body.ToString()))
            {
                await client.SendMailAsync(message);
            }
        }

        public Task OnEmptyBatchAsync()
        {
            return Task.CompletedTask;
        }
    }
}
