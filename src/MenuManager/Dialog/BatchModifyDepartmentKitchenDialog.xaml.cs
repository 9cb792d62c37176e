/*
 * Code-behind for a WPF user control that only loads its XAML layout and exposes a list of
 * department names, empty at start, for callers to fill.
 */
using System.Collections.Generic;
using System.Windows.Controls;

namespace MenuManager.Dialog
{
    /// <summary>
    /// BatchModifyDepartmentKitchenDialog.xaml 的交互逻辑
    /// </summary>
    public partial class BatchModifyDepartmentKitchenDialog : UserControl
    {
        public List<string> DepartmentNames { get; set; } = new List<string>();

        public BatchModifyDepartmentKitchenDialog()
        {
            InitializeComponent();
        }
    }
}
