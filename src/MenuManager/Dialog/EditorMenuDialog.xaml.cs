using System.Windows.Controls;
using MenuManager.Merchants.Dashboard;

namespace MenuManager.Dialog
{
    /// <summary>
    /// Edits a copy of a menu item; Save closes the dialog with true, Cancel with false.
    /// </summary>
    public partial class EditorMenuDialog : UserControl
    {
        public EditorMenuDialog(RestaurantMenuViewModel menuItem)
        {
            InitializeComponent();
            DataContext = menuItem;
        }
    }
}
