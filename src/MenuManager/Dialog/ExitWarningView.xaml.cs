using System.Windows.Controls;

namespace MenuManager.Dialog
{
    /// <summary>
    /// Warns that items are still unset; closes with true to leave, false to stay.
    /// </summary>
    public partial class ExitWarningView : UserControl
    {
        public ExitWarningView()
        {
            InitializeComponent();
        }
    }
}
