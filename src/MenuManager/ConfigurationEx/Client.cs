/*
 * Holds the application's settings in one object whose setters all go through the base class's
 * SetProperty: store id, POS database connection string, display flags, the menu type choice, and
 * Uber Eats credentials and endpoints. ClientEx creates a single shared instance on first access.
 * It reads Client.cfg from the application's base directory when that file exists and uses the
 * field defaults otherwise. Every caller gets the same instance, so a change made anywhere is seen
 * everywhere, and SaveConfiguration writes it back to that file.
 */
using ClientCoreEx.JsonFile;
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace MenuManager.ConfigurationEx
{
    public class ConfigurationEx : ClientCoreEx.Configuration.BaseConfiguration
    {
        private bool usedQueryDoNotUpdateProductName;
        private string storeId = "YOUR_STORE_ID";
        private string posSource = "server=127.0.0.1;port=3306;user id=YOUR_DB_USER;password=YOUR_DB_PASSWORD;database=test;";
        private bool showImage = false;
        private bool useAdmin = false;
        private bool useChineseNames = false;
        /// <summary>
        /// The kitchen dialog sets this to 1 and then 0 before its two menu downloads, so it ends
        /// at 0 afterwards.
        /// </summary>
        private int usedMenuTypeSelected = 0;
        private string useChineseNamesRegex = @"[\\u4e00-\\u9fa5].*$";
        private string uberEatsClientId = "YOUR_CLIENT_ID";
        private string uberEatsClientSecret = "YOUR_CLIENT_SECRET";
        private string uberEatsApiUrl = "https://api.uber.com";
        private string uberEatsAuthUrl = "https://login.uber.com";

        public ConfigurationEx()
        {
        }

        public string StoreId
        {
            get { return storeId; }
            set { SetProperty(ref storeId, value); }
        }

        public string PosSource
        {
            get { return posSource; }
            set { SetProperty(ref posSource, value); }
        }

        public bool ShowImage
        {
            get { return showImage; }
            set { SetProperty(ref showImage, value); }
        }

        public bool UseAdmin
        {
            get { return useAdmin; }
            set { SetProperty(ref useAdmin, value); }
        }

        public bool UseChineseNames
        {
            get { return useChineseNames; }
            set { SetProperty(ref useChineseNames, value); }
        }

        public string UseChineseNamesRegex
        {
            get => Regex.Unescape(useChineseNamesRegex);
            // Escape on write and Unescape on read form a round trip. Callers get back exactly
            // what they set, while the field and the saved file keep the escaped text.
            set => SetProperty(ref useChineseNamesRegex, Regex.Escape(value));
        }

        public int UsedMenuTypeSelected
        {
            get { return usedMenuTypeSelected; }
            set { SetProperty(ref usedMenuTypeSelected, value); }
        }

        public bool UsedQueryDoNotUpdateProductName
        {
            get { return usedQueryDoNotUpdateProductName; }
            set { SetProperty(ref usedQueryDoNotUpdateProductName, value); }
        }

        public string UberEatsClientId
        {
            get { return uberEatsClientId; }
            set { SetProperty(ref uberEatsClientId, value); }
        }

        public string UberEatsClientSecret
        {
            get { return uberEatsClientSecret; }
            set { SetProperty(ref uberEatsClientSecret, value); }
        }

        public string UberEatsApiUrl
        {
            get { return uberEatsApiUrl; }
            set { SetProperty(ref uberEatsApiUrl, value); }
        }

        public string UberEatsAuthUrl
        {
            get { return uberEatsAuthUrl; }
            set { SetProperty(ref uberEatsAuthUrl, value); }
        }
    }

    public static class ClientEx
    {
        /// <summary>
        /// Runs once, on the first read of Configuration. Later edits to Client.cfg are not seen by
        /// this process.
        /// </summary>
        private static readonly Lazy<ConfigurationEx> lazy = new(() =>
        {
            string fileName = ConfigurationFileName;
            if (File.Exists(fileName))
            {
                var cfg = JsonFileEx<ConfigurationEx>.ReadFile(fileName);

                return cfg;
            }
            else
            {
                return new ConfigurationEx();
            }
        });

        public static string ConfigurationFileName
        {
            // Plain concatenation works because BaseDirectory ends with a directory separator.
            get { return AppDomain.CurrentDomain.BaseDirectory + "Client.cfg"; }
        }

        public static ConfigurationEx Configuration
        {
            get
            {
                return lazy.Value;
            }
        }

        /// <summary>
        /// Nothing is persisted until this runs. It writes the shared instance, with every value
        /// changed since loading, over Client.cfg.
        /// </summary>
        public static void SaveConfiguration()
        {
            JsonFileEx<ConfigurationEx>.WriteFile(Configuration, ConfigurationFileName);
        }
    }
}
