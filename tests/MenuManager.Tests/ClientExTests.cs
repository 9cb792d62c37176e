/*
 * Checks the settings that ClientEx keeps in its static Configuration. Two tests change values,
 * call SaveConfiguration and read Client.cfg back through JsonFileEx, then restore the in-memory
 * values in finally. A third reads the defaults inside a fresh AppDomain that has no Client.cfg.
 * The class shares the ClientEx collection with the UberEatsClient tests, so xUnit does not run
 * them in parallel while both change the same static configuration.
 */
using System;
using System.IO;
using System.Linq;
using ClientCoreEx.JsonFile;
using MenuManager.ConfigurationEx;
using Xunit;

namespace MenuManager.Tests
{
    /// <summary>
    /// The settings in Client.cfg, through ClientEx as the program uses them.
    /// </summary>
    [Collection("ClientEx")]
    public class ClientExTests
    {
        [Fact]
        public void SettingsComeBackFromClientCfgAfterSaveConfiguration()
        {
            var configuration = ClientEx.Configuration;
            var storeId = configuration.StoreId;
            try
            {
                configuration.StoreId = "store-saved";
                configuration.UsedMenuTypeSelected = 1;
                configuration.LoggerConfiguration.EmailLoggerConfiguration.MailServer = "mail.example";
                ClientEx.SaveConfiguration();

                // Fully qualified because, inside MenuManager.Tests, the bare name ConfigurationEx
                // resolves to the namespace MenuManager.ConfigurationEx rather than to the class.
                var saved = JsonFileEx<MenuManager.ConfigurationEx.ConfigurationEx>.ReadFile(ClientEx.ConfigurationFileName);
                Assert.Equal("store-saved", saved.StoreId);
                Assert.Equal(1, saved.UsedMenuTypeSelected);
                // A setting this test never touched must also reach the file unchanged.
                Assert.Equal(configuration.UberEatsApiUrl, saved.UberEatsApiUrl);
                Assert.Equal("mail.example", saved.LoggerConfiguration.EmailLoggerConfiguration.MailServer);
            }
            finally
            {
                configuration.StoreId = storeId;
                configuration.UsedMenuTypeSelected = 0;
            }
        }

        [Fact]
        public void UseChineseNamesRegexSurvivesTheTripThroughTheFile()
        {
            var configuration = ClientEx.Configuration;
            var pattern = configuration.UseChineseNamesRegex;
            try
            {
                configuration.UseChineseNamesRegex = @"^[\u4e00-\u9fa5]+\s*\(.*\)$";
                ClientEx.SaveConfiguration();

                var saved = JsonFileEx<MenuManager.ConfigurationEx.ConfigurationEx>.ReadFile(ClientEx.ConfigurationFileName);
                Assert.Equal(@"^[\u4e00-\u9fa5]+\s*\(.*\)$", saved.UseChineseNamesRegex);
            }
            finally
            {
                configuration.UseChineseNamesRegex = pattern;
            }
        }

        [Fact]
        public void DefaultsWhenThereIsNoFile()
        {
            // ClientEx reads Client.cfg once per process, beside the program: a new AppDomain in
            // an empty folder starts it afresh.
            var directory = Path.Combine(Path.GetTempPath(), "menumanager-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            // Only assemblies are copied, so the new domain can load the program's code but finds
            // no Client.cfg and has to use the defaults.
            foreach (var file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory).Where(f => f.EndsWith(".dll") || f.EndsWith(".exe")))
            {
                File.Copy(file, Path.Combine(directory, Path.GetFileName(file)));
            }
            var domain = AppDomain.CreateDomain("NoClientCfg", null, new AppDomainSetup { ApplicationBase = directory });
            try
            {
                // SettingsReader derives from MarshalByRefObject, so this returns a proxy and Read
                // runs inside the new domain, against that domain's own ClientEx static state.
                var reader = (SettingsReader)domain.CreateInstanceAndUnwrap(typeof(SettingsReader).Assembly.FullName, typeof(SettingsReader).FullName);
                // The order follows Read: store id, API URL, auth URL, log file name, name
                // pattern.
                Assert.Equal(new[] { "YOUR_STORE_ID", "https://api.uber.com", "https://login.uber.com", "Client.log", @"[\u4e00-\u9fa5].*$" }, reader.Read());
                // Reading the defaults must not write a Client.cfg into the program folder.
                Assert.False(File.Exists(Path.Combine(directory, "Client.cfg")));
            }
            finally
            {
                // Unloading first releases the copied assemblies that the domain may hold open, so
                // the folder can then be deleted.
                AppDomain.Unload(domain);
                Directory.Delete(directory, true);
            }
        }

        public class SettingsReader : MarshalByRefObject
        {
            public string[] Read()
            {
                var configuration = ClientEx.Configuration;
                return new[]
                {
                    configuration.StoreId, configuration.UberEatsApiUrl, configuration.UberEatsAuthUrl,
                    configuration.LoggerConfiguration.FileLoggerConfiguration.FileName, configuration.UseChineseNamesRegex
                };
            }
        }
    }
}
