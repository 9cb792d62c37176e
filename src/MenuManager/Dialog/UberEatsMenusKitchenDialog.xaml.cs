/*
 * Shows the MenuKitchens rows of the menu database in a grid grouped by Categorie. Before that it
 * downloads the store's menus twice through MainWindow.GetCurrentStoreMenus, once with the shared
 * menu type setting at 1 and once at 0. Users can filter and search rows, copy kitchen settings
 * from delivery rows to matching pick-up rows, and save edits through the one database context the
 * window holds. Closing is held back by a warning dialog while any row lacks a kitchen number, or
 * a custom-title row lacks CJK ideographs in its ChineseTitle. BuildCheck opens the window in a
 * check mode that shows only unfinished rows.
 */
using ClientCoreEx.Dialog;
using MaterialDesignThemes.Wpf;
using MenuManager.ConfigurationEx;
using MenuManager.Merchants.Dashboard;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using static System.Text.RegularExpressions.Regex;


namespace MenuManager.Dialog
{
    /// <summary>
    /// UberEatsMenusKitchenDialog.xaml 的互動邏輯
    /// </summary>
    public partial class UberEatsMenusKitchenDialog : Window
    {
        /// <summary>
        /// Grid edits are tracked by this context and written by Button_Save or
        /// Click_UsedDeliverySettings; IsKitchenAndChineseTitleSet also reads through it.
        /// </summary>
        private readonly MenuManagerDb _db;

        /// <summary>
        /// Holds the trimmed, upper-cased search text set by Click_Refresh; an empty value lets
        /// every row pass the search part of FilterData.
        /// </summary>
        public string SearchBody { get; set; } = string.Empty;

        /// <summary>
        /// Set only by BuildCheck; it switches OnContentRendered into check mode.
        /// </summary>
        private bool isCheckMenusAndExit = false;

        /// <summary>
        /// BuildCheck sets this to false when no window should show, so the downloads run without
        /// the progress dialog.
        /// </summary>
        private bool isShowProgress = true;

        public UberEatsMenusKitchenDialog(MenuManagerDb db)
        {
            InitializeComponent();
            _db = db;
        }

        /// <summary>
        /// Without progress, the download runs directly and any exception reaches the caller. With
        /// progress, the opened handler drives the progress view inside the
        /// "MenusKitchenDialogHost" host, logs and swallows any failure, and always closes the
        /// session. The closing handler then waits a second, sets the bar to 100 and cancels the
        /// token.
        /// </summary>
        private static async Task DoDownloadUberMenus(bool isShowProgress = true)
        {
            WaitProgressDialogViewModel viewModel = new();

            if (!isShowProgress)
            {
                await MainWindow.GetCurrentStoreMenus(viewModel);
            }
            else
            {
                _ = await DialogHost.Show(viewModel, "MenusKitchenDialogHost", async (s, args) =>
                {
                    try
                    {
                        // Not awaited, so the progress animation runs alongside the download until
                        // the closing handler cancels cts.
                        viewModel.RunLongTaskWaitLinearProgressBarAsync(viewModel.cts.Token);

                        viewModel.Value = 1;
                        viewModel.PromptText = "Load Current Store Menus...";

                        await MainWindow.GetCurrentStoreMenus(viewModel);
                    }
                    catch (OperationCanceledException ex)
                    {
                        Log.Warning(ex.Message);
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex.Message);
                    }
                    finally
                    {
                        // Checked because the session may already have ended by the time the
                        // finally block runs.
                        if (!args.Session.IsEnded)
                            args.Session.Close(false);
                    }
                }, async (s, args) =>
                {
                    viewModel.PromptText = "Download Menu Images...";
                    await Task.Delay(1000);

                    viewModel.Value = 100;

                    viewModel.cts?.Cancel();
                });
            }

        }

        /// <summary>
        /// The using declaration disposes db when this method returns. ShowDialog blocks until the
        /// window closes, so the context lives exactly as long as the dialog.
        /// </summary>
        public static void BuildCheck(bool isNoShowWindow = false)
        {
            string connectString = MenuManager.ConfigurationEx.ClientEx.Configuration.PosSource;
            using MenuManagerDb db = new(connectString);
            UberEatsMenusKitchenDialog menusKitchenDialog = new(db);
            menusKitchenDialog.isCheckMenusAndExit = true;
            // Starts with the user filter on, so check mode lists only the unfinished rows.
            menusKitchenDialog.EnabledUserFilter.IsChecked = true;

            if (isNoShowWindow)
            {
                menusKitchenDialog.isShowProgress = false;
                menusKitchenDialog.WindowState = WindowState.Minimized;
            }
            _ = menusKitchenDialog.ShowDialog();
        }

        protected override async void OnContentRendered(EventArgs e)
        {
            // The setting is shared through ClientEx.Configuration, so other readers see the
            // change, and it is left at 0 once both downloads finish.
            ClientEx.Configuration.UsedMenuTypeSelected = 1;
            await DoDownloadUberMenus(isShowProgress);

            ClientEx.Configuration.UsedMenuTypeSelected = 0;
            await DoDownloadUberMenus(isShowProgress);

            // A snapshot of the table. Rows added later appear only when the source is rebuilt, as
            // Click_UsedDeliverySettings does.
            List<MenuKitchens> menuKitchens = [.. _db.MenuKitchens];
            ListCollectionView sourceView = new(menuKitchens);

            sourceView.GroupDescriptions.Add(new PropertyGroupDescription("Categorie"));

            DataContext = sourceView;

            if (isCheckMenusAndExit)
            {
                // When no row is unset, the check-mode dialog closes at once with a false result.
                if (IsKitchenAndChineseTitleSet())
                {
                    DialogResult = false;
                    return;
                }

                // The filter is applied to dgMenus.Items, the view the grid shows.
                var collectionView = CollectionViewSource.GetDefaultView(dgMenus.Items);
                collectionView.Filter = FilterData;
                collectionView.Refresh();

                WindowState = WindowState.Maximized;
            }

        }

        /// <summary>
        /// With the user filter on, a row is hidden only when its Title has no CJK ideograph, its
        /// KitchenNumber is set and its ChineseTitle does contain one. For example, Title "Fried
        /// Rice" with KitchenNumber "3" is hidden once it has an ideograph title, but stays listed
        /// while KitchenNumber is empty. A row must also pass the search, which compares both
        /// upper-cased titles with SearchBody.
        /// </summary>
        private bool FilterData(object item)
        {
            if (item is MenuKitchens menuKitchen)
            {
                bool userFilterPassed = !EnabledUserFilter.IsChecked.GetValueOrDefault() ||
                    !(!IsMatch(menuKitchen.Title, @"\p{IsCJKUnifiedIdeographs}") && !string.IsNullOrEmpty(menuKitchen.KitchenNumber)) ||
                    !IsMatch(menuKitchen.ChineseTitle, @"\p{IsCJKUnifiedIdeographs}");

                bool searchPassed = string.IsNullOrEmpty(SearchBody) ||
                    menuKitchen.Title.ToUpper().Contains(SearchBody) || menuKitchen.ChineseTitle.ToUpper().Contains(SearchBody);

                return userFilterPassed && searchPassed;
            }

            // Anything that is not a MenuKitchens row is never filtered out.
            return true;
        }

        private void Click_Refresh(object sender, RoutedEventArgs e)
        {
            // Upper-cased here because FilterData upper-cases the titles before comparing, which
            // makes the search case-insensitive.
            SearchBody = EdtSearchText.Text.Trim().ToUpper();

            var collectionView = CollectionViewSource.GetDefaultView(dgMenus.Items);
            collectionView.Filter = FilterData;
            collectionView.Refresh();
        }

        /// <summary>
        /// Copies KitchenNumber and DeptName from each delivery row to the pick-up row with the
        /// same Id, then saves. It then rebuilds the grid's grouped source from the database and
        /// reapplies the current filter.
        /// </summary>
        private async void Click_UsedDeliverySettings(object sender, RoutedEventArgs e)
        {
            List<MenuKitchens> menus = [.. _db.MenuKitchens.Where(x => x.MenuType == "MENU_TYPE_FULFILLMENT_DELIVERY")];

            foreach (MenuKitchens menu in menus)
            {
                // Runs one query per delivery row; a delivery row with no pick-up twin is skipped.
                MenuKitchens pickupMenu = _db.MenuKitchens.Where(t => t.MenuType == "MENU_TYPE_FULFILLMENT_PICK_UP" && t.Id == menu.Id).FirstOrDefault();
                if (pickupMenu != null)
                {
                    pickupMenu.KitchenNumber = menu.KitchenNumber;
                    pickupMenu.DeptName = menu.DeptName;
                }
            }

            await _db.SaveChangesAsync();
            await Task.Delay(250);

            // Cleared first so the grid lets go of the old view before the new one is set.
            dgMenus.ItemsSource = null;

            List<MenuKitchens> menuKitchens = [.. _db.MenuKitchens];
            ListCollectionView sourceView = new(menuKitchens);

            sourceView.GroupDescriptions.Add(new PropertyGroupDescription("Categorie"));

            dgMenus.ItemsSource = sourceView;

            var collectionView = CollectionViewSource.GetDefaultView(dgMenus.Items);
            collectionView.Filter = FilterData;
            collectionView.Refresh();
        }

        public void CloseParentWindow()
        {
            // Closing this way still goes through Window_Closing, so the unset-row warning
            // applies.
            Window win = GetWindow(this);
            win?.Close();
        }

        private void Button_CloseClick(object sender, RoutedEventArgs e)
        {
            CloseParentWindow();
        }

        private void Button_Save(object sender, RoutedEventArgs e)
        {
            // Writes every pending grid edit tracked by _db; the returned row count is not used.
            _ = _db.SaveChanges();
        }

        private void EdtSearchText_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                Click_Refresh(sender, e);
            }
        }

        /// <summary>
        /// Set once the user confirms in the warning, so the second Close call passes through
        /// Window_Closing.
        /// </summary>
        private bool _isForceClosing;

        /// <summary>
        /// e.Cancel must be set before the await, because the close decision is taken when the
        /// handler first yields. If the user confirms, the window closes again with _isForceClosing
        /// set.
        /// </summary>
        private async void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (_isForceClosing || IsKitchenAndChineseTitleSet())
                return;

            e.Cancel = true;

            ExitWarningView exitWarningView = new()
            {
                DataContext = this
            };

            object result = await DialogHost.Show(exitWarningView, "MenusKitchenDialogHost");
            if (result is bool isForceClosing && isForceClosing)
            {
                _isForceClosing = true;
                this.Close();
            }
        }

        /// <summary>
        /// AsEnumerable loads all rows so the regex runs in memory. A row counts as unset when
        /// UsedCustomTitle is 1 and its ChineseTitle has no CJK ideograph, or when its
        /// KitchenNumber is empty. The result is true only when neither kind of row exists.
        /// </summary>
        private bool IsKitchenAndChineseTitleSet()
        {
            var unsetChineseTitles = _db.MenuKitchens.AsEnumerable()
                  .Where(x => !IsMatch(x.ChineseTitle, @"\p{IsCJKUnifiedIdeographs}") &&
                              x.UsedCustomTitle == 1).ToList();

            var unsetKitchenNumbers = _db.MenuKitchens.AsEnumerable()
                    .Where(x => string.IsNullOrEmpty(x.KitchenNumber)).ToList();

            return unsetChineseTitles.Count == 0 && unsetKitchenNumbers.Count == 0;
        }

    }
}
