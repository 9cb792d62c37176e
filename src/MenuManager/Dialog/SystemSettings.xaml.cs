using System.Windows;
using System.Windows.Controls;
using MaterialDesignThemes.Wpf;
using MenuManager.ConfigurationEx;
using Newtonsoft.Json;

namespace MenuManager.Dialog
{
    /// <summary>
    /// Edits a copy of the settings. Save copies it back, writes Client.cfg and closes with true;
    /// Cancel closes with false and leaves the settings as they were.
    /// </summary>
    public partial class SystemSettings : UserControl
    {
        private readonly MenuManager.ConfigurationEx.ConfigurationEx settings;

        public SystemSettings()
        {
            InitializeComponent();
            settings = JsonConvert.DeserializeObject<MenuManager.ConfigurationEx.ConfigurationEx>(JsonConvert.SerializeObject(ClientEx.Configuration));
            DataContext = settings;
        }

        private void Button_Save(object sender, RoutedEventArgs e)
        {
            JsonConvert.PopulateObject(JsonConvert.SerializeObject(settings), ClientEx.Configuration);
            ClientEx.SaveConfiguration();
            DialogHost.CloseDialogCommand.Execute(true, this);
        }
    }
}
