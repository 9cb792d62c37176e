/*
 * Reads a store and its menu through the Uber Eats client, shows the menu items grouped by
 * category, and keeps a local database table of per-item names, kitchen numbers and department
 * names in step with them. Store info is fetched on load, after settings are saved and on each
 * query, and is kept in the static CurrentStore. A query then fetches the menu into the static
 * CurrentStoreMenus, builds one view model per item and passes each one through SetPosMenus, which
 * inserts or merges the local row. Batch edits, the per-item editor and the supply toggle work on
 * CurrentStoreMenus or the list, so a query must run first. Download and upload move the raw menu
 * JSON between the API and files, and all dialogs share the host named "dialogHost", which holds
 * one dialog at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using ClientCoreEx.Dialog;
using MaterialDesignThemes.Wpf;
using Microsoft.International.Converters.TraditionalChineseToSimplifiedConverter;
using Microsoft.Win32;
using MenuManager.ConfigurationEx;
using MenuManager.Dashboard.Domain;
using MenuManager.Dialog;
using MenuManager.Merchants.Dashboard;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using static MenuManager.ConfigurationEx.ClientEx;

namespace MenuManager
{
    public partial class MainWindow : Window, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Static backing field, so the value is shared by every MainWindow instance, while the
        /// change notification goes only to the instance whose setter ran.
        /// </summary>
        private static bool isReady;
        /// <summary>
        /// Starts false and is set true only at the end of a query that loaded both the store and
        /// its menu without error.
        /// </summary>
        private bool isReadyModify = false;

        /// <summary>
        /// Maps category id to its English title. Each query rebuilds it in category-id order, and
        /// it is the item source of the batch-modify category box, where the selected entry's key
        /// picks the category.
        /// </summary>
        public Dictionary<string, string> Categories { get; set; } = new Dictionary<string, string>();
        public List<string> Departments { get; set; } = new List<string>();

        public MainWindow()
        {
            InitializeComponent();
            // Lets XAML bindings resolve against this window's own properties, such as IsReady and
            // IsReadyModify.
            DataContext = this;
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Stores the value and raises PropertyChanged with the calling property's name, which
        /// CallerMemberName fills in. An equal value returns early, so bindings are not refreshed
        /// needlessly.
        /// </summary>
        protected void SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return;
            field = value;
            this.PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        // Whether the API is accessible(檢查API是否可用)
        public bool IsReady
        {
            get { return isReady; }
            set
            {
                this.SetProperty(ref isReady, value);
            }
        }
        
        /// <summary>
        /// Nothing in this window sets it back to false after a later failure.
        /// </summary>
        public bool IsReadyModify
        {
            get { return isReadyModify; }
            set
            {
                this.SetProperty(ref isReadyModify, value);
            }
        }
        
        /// <summary>
        /// The current store(目前店舖)
        /// </summary>
        private static Store CurrentStore { get; set; }
        /// <summary>
        /// Holds the last menu document read by GetCurrentStoreMenus. It is static, so batch modify
        /// and the category list can reuse its categories and entities without another request.
        /// </summary>
        private static RestaurantMenu CurrentStoreMenus { get; set; }
        /// <summary>
        /// Read the store's information(讀取目前店舖資訊)
        /// </summary>
        /// <returns></returns>
        private async Task<Store> GetCurrentStore()
        {
            // Uses the configured store id. An empty or null response becomes a faulted task whose
            // message carries that id, so awaiting callers get an exception rather than a null
            // store.
            var storeId = Configuration.StoreId;
            var storeInfo = await UberEatsClient.Instance.GetStore(storeId);
            if (string.IsNullOrEmpty(storeInfo))
            {
                return await Task.FromException<Store>(new Exception($"[Execute] GetStore({storeId}): \r\n " +
                                                                     $"{storeInfo}."));
            }
            // Any non-empty body is deserialized as it is into Store.
            return JsonConvert.DeserializeObject<Store>(storeInfo);
        }
        
        /// <summary>
        /// Read the menus of the store(讀取店舖菜單)
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        public static async Task<List<RestaurantMenuViewModel>> GetCurrentStoreMenus(WaitProgressDialogViewModel model)
        {
            // Builds the list shown by a query and advances the shared progress model while it
            // does so. Categorised items come first, in category order, followed by any items no
            // category refers to. Each view model is merged with its local row before it is added.
            var result = new List<RestaurantMenuViewModel>();
            var storeId = Configuration.StoreId;
            // A configuration value of 1 selects the pick-up menu and any other value keeps
            // delivery. The same rule is repeated in AddOrSetMenuType and in the download handler,
            // so the three must agree.
            var menuType = "MENU_TYPE_FULFILLMENT_DELIVERY";
            if (Configuration.UsedMenuTypeSelected == 1)
            {
                menuType = "MENU_TYPE_FULFILLMENT_PICK_UP";
            }
            var menus = await UberEatsClient.Instance.GetStoreMenus(storeId, menuType);
            if (string.IsNullOrEmpty(menus))
            {
                // An empty response faults the task the same way GetCurrentStore does, before any
                // progress is added.
                return await Task.FromException<List<RestaurantMenuViewModel>>(new Exception($"[Execute] GetCurrentStoreMenus({storeId}): \r\n " +
                                                                                             $"{menus}."));
            }

            // Cached in the static field for later batch edits and for the category list that
            // Button_Query builds.
            CurrentStoreMenus = JsonConvert.DeserializeObject<RestaurantMenu>(menus);
            // Spreads the progress that is left, minus 10 kept for the end, evenly over all items.
            // With Maximum 100, Value 10 and 40 items, each entity adds (100 - 10 - 10) / 40 = 2.
            var step = (model.Maximum - model.Value - 10) / CurrentStoreMenus.Items.Count;
            // Categories and their entities are walked in id order, so the list order stays the
            // same between queries. An item that is listed in two categories gets one view model
            // for each category.
            foreach (var categoriesItem in CurrentStoreMenus.Categories.OrderBy(x=>x.Id))
            {
                foreach (var entitiesItem in categoriesItem.Entities.OrderBy(x=>x.Id))
                {
                    model.PromptText = $"{categoriesItem.Title.Translations.En} - {entitiesItem.Id}";
                    model.Value += step;
                    // The short delay lets the progress dialog repaint. The token makes the loop
                    // stop with OperationCanceledException once the dialog's closing handler
                    // cancels it.
                    await Task.Delay(10, model.cts.Token);
                    
                    var menuItem = CurrentStoreMenus.Items.Where(x => x.Id == entitiesItem.Id).FirstOrDefault();
                    // Gives 0 when any link of the suspension chain is null.
                    long suspend_until = menuItem.Suspension_info?.Suspension?.Suspend_until ?? 0;
                    // With images turned off, the URL is blanked on the shared menu item itself,
                    // so the later modifier pass also sees the blank URL and the hidden state.
                    if (!Configuration.ShowImage)
                    {
                        menuItem.ImageUrl = "";
                        menuItem.ImageVisibility = Visibility.Hidden;
                    }
                    else
                    {
                        menuItem.ImageVisibility = Visibility.Visible;
                    }
                    // Only English translations are taken. A missing description becomes an empty
                    // string, and so does a null image URL.
                    var vm = new RestaurantMenuViewModel(storeId,
                        menuItem.Id,
                        menuItem.Title.Translations.En,
                        menuItem.Description?.Translations?.En??string.Empty,
                        menuItem.ImageUrl??"",
                        categoriesItem.Title.Translations.En,
                        suspend_until,
                        menuItem.ImageVisibility,
                        menuType, menuItem.Price_info.Price);
                    // Each item is merged with its local row here. Depending on the configuration
                    // flag, this may replace the view model's titles, and it always copies in the
                    // stored kitchen number and department for an existing row.
                    SetPosMenus(vm, Configuration.UsedQueryDoNotUpdateProductName);
                    result.Add(vm);
                }
            }

            // In the second pass, items that no category entity refers to (matched by id) are
            // added under the fixed group "ModifierGroups" with a suspension of 0, after every
            // categorised item.
            foreach (var modifierItem in CurrentStoreMenus.Items)
            {
                if (!result.Any(x => x.Id == modifierItem.Id))
                {
                    var vmModifier = new RestaurantMenuViewModel(storeId, modifierItem.Id,
                        modifierItem.Title.Translations.En,
                        modifierItem.Description?.Translations?.En??string.Empty, modifierItem.ImageUrl??"",
                        "ModifierGroups", 0, modifierItem.ImageVisibility, menuType, modifierItem.Price_info.Price);
                    SetPosMenus(vmModifier, Configuration.UsedQueryDoNotUpdateProductName);
                    result.Add(vmModifier);
                }
            }

            return result;
        }

        /// <summary>
        /// Encode the Id string into Base64(Id字符串編碼為Base64)
        /// </summary>
        private static string IdAsBase64(string id)
        {
            // Local rows are keyed by this encoding of the API id together with the menu type. For
            // example, "abc" becomes "YWJj".
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(id));
        }
        /// <summary>
        /// Save the Chinese and English letters, and remove the emoji(保留中文、英文字符，移除 emoji)
        /// </summary>
        private static string PreserveChineseAscii(string value)
        {
            // Keeps runs of CJK Unified Ideographs (U+4E00 to U+9FFF) and of printable ASCII
            // (space to tilde) and joins them. Emoji, full-width punctuation and other scripts are
            // dropped, so "Wings 雞翅🔥" becomes "Wings 雞翅".
            var pattern = @"[\u4E00-\u9FFF\u0020-\u007E]+";
            var matches = Regex.Matches(value, pattern);

            var filteredString = "";
            foreach (Match x in matches)
            {
                filteredString += x.Value;
            }
            return filteredString;
        }

        /// <summary>
        /// Convert to Traditional Chinese and remove emoji(轉為繁體並移除 emoji)
        /// </summary>
        private static string GetTraditionalAndRemoveEmoji(string value)
        {
            //提前移除特殊字符
            var psetStr = PreserveChineseAscii(value.Trim());
            //处理数据
            return ChineseConverter.Convert(psetStr, ChineseConversionDirection.SimplifiedToTraditional);
        }
        /// <summary>
        /// 如果字符串是中英结合的，从开头截取中文——方法1(使用正则表达式)
        /// </summary>
        private static string GetChineseString(string originalValue)
        {
            // The first try needs a CJK run at the very start, optionally followed by a
            // parenthesised note with no ASCII letters, or a start of "(" followed by CJK. For
            // example, "雞翅(辣) Wings" gives "雞翅(辣)".
            var pattern = @"^[\p{IsCJKUnifiedIdeographs}]+(?:\([^A-Za-z()]+\))?|^[\p{IsCJKUnifiedIdeographs}]+|^\([\p{IsCJKUnifiedIdeographs}]+";
            var match = Regex.Match(originalValue, pattern);
            if (match.Success)
            {
                return match.Value;
            }
            // 先匹配括号内的文字，如果候选词为空，尝试匹配普通文字
            var pattern2 = @"\((.*\p{IsCJKUnifiedIdeographs}.*)\)|(\p{IsCJKUnifiedIdeographs}+)";
            // Otherwise the search runs anywhere in the string. It takes a parenthesised part
            // containing CJK, which is greedy and so reaches the last ")", or else the first CJK
            // run. For example, "Wings 雞翅" gives "雞翅".
            var match2 = Regex.Match(originalValue, pattern2);
            if (match2.Success)
            {
                return match2.Value;
            }
            // A title with no CJK is returned whole, so the caller's Replace empties the English
            // part and falls back to the full text. Only an empty input gives an empty result.
            return originalValue;
        }

        /// <summary>
        /// 保存餐厅菜单(寫入或方便本地端讀取)
        /// </summary>
        public static void SetPosMenus(RestaurantMenuViewModel restaurantMenu, bool DisableUpdateProductName, bool IsCreated = true)
        {
            // Each call opens its own context on the configured POS source and creates the
            // database if it is missing, so it can be called once per item during a query.
            var posSource = Configuration.PosSource;
            using (var db = new MenuManagerDb(posSource))
            {
                db.Database.CreateIfNotExists();
                var idBase64 = IdAsBase64(restaurantMenu.Id);
                // The row lookup uses the encoded id together with the menu type, so the delivery
                // and pick-up copies of one item are separate rows.
                var dbRestaurantMenu = db.MenuKitchens.Where(x=>x.Id == idBase64 && x.MenuType == restaurantMenu.MenuType).FirstOrDefault();
                
                // 如果字符串是中英结合的，提取中文
                var traditionalTitle = GetTraditionalAndRemoveEmoji(restaurantMenu.Title);
                // Both titles start as the full converted title and stay that way when Chinese
                // splitting is off.
                var strTitle = traditionalTitle;
                var strChineseTitle = traditionalTitle;
                // 不是中文結尾的產品名稱，所有無法區分名稱為中文，需要嘗試切割100:小龍雞翅，100:鱷魚骨，
                if (Configuration.UseChineseNames)
                {
                    // For example, "Wings 雞翅" gives the Chinese title "雞翅" and the English title
                    // "Wings". A pure Chinese "雞翅" would leave the English part empty, so it falls
                    // back to the whole title. Replace removes every occurrence of the Chinese
                    // part, not only the first.
                    var chineseString = GetChineseString(traditionalTitle);
                    if (!string.IsNullOrEmpty(chineseString))
                    {
                        strTitle = traditionalTitle.Replace(chineseString, string.Empty).Trim();
                        strChineseTitle = chineseString.Trim();
                        if (string.IsNullOrEmpty(strTitle))
                        {
                            strTitle = traditionalTitle;
                        }
                    }
                }

                // For a new row, the split titles go to both the view model and the row, and the
                // kitchen number and department are taken from the view model as they are.
                if (dbRestaurantMenu == null)
                {
                    restaurantMenu.Title = strTitle;
                    restaurantMenu.ChineseTitle = strChineseTitle;
                    
                    #region 寫入本地菜單
                    dbRestaurantMenu = new MenuKitchens
                    {
                        Id = idBase64,
                        StoreId = restaurantMenu.StoreId,
                        OriginalTitle = traditionalTitle,
                        Title = strTitle,
                        ChineseTitle= strChineseTitle,
                        Description = restaurantMenu.Description,
                        ImageUrl = restaurantMenu.ImageUrl,
                        Categorie = restaurantMenu.Categorie,
                        SuspendUntil = restaurantMenu.SuspendUntil,
                        KitchenNumber = restaurantMenu.KitchenNumber,
                        MenuType = restaurantMenu.MenuType,
                        Price = restaurantMenu.Price,
                        DeptName = restaurantMenu.DeptName
                    };
                    db.MenuKitchens.Add(dbRestaurantMenu);
                    db.SaveChanges();
                    #endregion
                }
                else
                {
                    #region 更新Uber Eats菜單名稱
                    // For an existing row, the converted API title is always refreshed. The split
                    // names are written only when updates are allowed; otherwise the stored names
                    // win and are pushed into the view model.
                    dbRestaurantMenu.OriginalTitle = traditionalTitle;
                    if (!DisableUpdateProductName)
                    {
                        dbRestaurantMenu.Title = strTitle;
                        dbRestaurantMenu.ChineseTitle = strChineseTitle;
                    }
                    else
                    {
                        // 沒有修改菜單時，打開菜單編輯器，避免原來的修改厚度，沒有及時更新到畫面
                        restaurantMenu.Title = dbRestaurantMenu.Title;
                        restaurantMenu.ChineseTitle = dbRestaurantMenu.ChineseTitle;
                    }
                    // Store, description, image, category and suspension always follow the view
                    // model. Price, menu type and the row key are not changed on update.
                    dbRestaurantMenu.StoreId = restaurantMenu.StoreId;
                    dbRestaurantMenu.Description = restaurantMenu.Description;
                    dbRestaurantMenu.ImageUrl = restaurantMenu.ImageUrl;
                    dbRestaurantMenu.Categorie = restaurantMenu.Categorie;
                    dbRestaurantMenu.SuspendUntil = restaurantMenu.SuspendUntil;
                    #endregion
                    // When IsCreated is true (loading from the API), the database stays the source
                    // of kitchen number and department. When it is false (a user edit), the view
                    // model's values overwrite the row.
                    if (IsCreated)
                    {
                        // 更新內存中的出菜廚房編號
                        restaurantMenu.KitchenNumber = dbRestaurantMenu.KitchenNumber;
                        // 更新內存中的部門名稱編號
                        restaurantMenu.DeptName = dbRestaurantMenu.DeptName;
                    }
                    else
                    {
                        // 修改菜單時，更新舊的出菜廚房編號
                        dbRestaurantMenu.KitchenNumber = restaurantMenu.KitchenNumber;
                        // 修改菜單時，更新舊的部門名稱編號
                        dbRestaurantMenu.DeptName = restaurantMenu.DeptName;
                    }
                    
                    db.SaveChanges();
                }
            }
        }

        /// <summary>
        /// Finds the list item that holds the clicked button and saves its local row as a user
        /// edit, so its kitchen number and department are written. It then calls the API according
        /// to IsSupply.
        /// </summary>
        private async void SupplyButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Find ListBoxItem which click by Control.ContainerFromElement
            var currentListBoxItem = (ListBoxItem)lvMenus
                .ContainerFromElement((Button)sender);
            if(currentListBoxItem == null) return;
            var menuItem = (RestaurantMenuViewModel)currentListBoxItem.Content;
            if(menuItem == null) return;
            // 重新保存新餐廳菜單到本地(寫入或方便本地端讀取)
            SetPosMenus(menuItem, Configuration.UsedQueryDoNotUpdateProductName, false);
            
            // When IsSupply is true the reinstatement call is made; otherwise the item is stopped
            // for 24 hours. The local save happens before either request is awaited.
            if (menuItem.IsSupply)
            {
                Serilog.Log.Information($"UberEatsClient.Instance.ReinstatementSupply({menuItem.StoreId}, {menuItem.Id})");
                await UberEatsClient.Instance.ReinstatementSupply(menuItem.StoreId, menuItem.Id);
            }
            else
            {
                await UberEatsClient.Instance.StopSupplyFor24Hours(menuItem.StoreId, menuItem.Id);
            }
        }

        private void UberEatsButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Opens the web URL of the last loaded store through the shell's default handler.
            System.Diagnostics.Process.Start(CurrentStore.web_url);
        }

        private async void Button_ShowModifyDialog(object sender, RoutedEventArgs e)
        {
            // Offers kitchen numbers 1 to 999, the categories from the last query, and the
            // distinct department names already in the PosMenux table, in sorted order.
            var viewModel = new BatchModifyDepartmentKitchenDialog();
            viewModel.cbKitchenNumbers.ItemsSource = Enumerable.Range(1, 999).ToList();
            viewModel.cbCategories.ItemsSource = Categories;
            var connectionStrings = Configuration.PosSource;
            using (var db = new MenuManagerDb(connectionStrings))
            {
                db.Database.CreateIfNotExists();
                var query = db.PosMenux.GroupBy(m => m.DeptName).OrderBy(g => g.Key).Select(g => g.Key);
                viewModel.cbDeptName.ItemsSource = query.ToList();
            }
            // The dialog result is cast to bool, so the dialog must close with a bool parameter.
            var saved = (bool)await DialogHost.Show(viewModel, "dialogHost");
            if (saved)
            {
                // Nothing happens unless a category entry is selected. Its key is the category id
                // used to find the entities in CurrentStoreMenus.
                if (!(viewModel.cbCategories.SelectedItem is KeyValuePair<string, string> selectedEntry)) return;
                var categorie = selectedEntry.Key;
                // The kitchen number is read from the combo box text, so a typed value is taken as
                // it is.
                var kitchenNumbers = viewModel.cbKitchenNumbers.Text;
                var entities = CurrentStoreMenus.Categories.Where(x=>x.Id == categorie).Select(x=>x.Entities).FirstOrDefault();
                if (entities == null) return;
                using (var db = new MenuManagerDb(connectionStrings))
                {
                    db.Database.CreateIfNotExists();
                    // For each entity in the category, every list item with the same id gets the
                    // ticked fields, and so does the matching local row (same encoded id and menu
                    // type). Changes are saved after each entity.
                    foreach (var entity in entities)
                    {
                        foreach (RestaurantMenuViewModel item in lvMenus.Items)
                        {
                            if (item.Id == entity.Id)
                            {
                                // Each field is applied only when its own check box is ticked; the
                                // other field is left unchanged.
                                if (viewModel.cbModifyKitchenNumbers.IsChecked.Value)
                                {
                                    item.KitchenNumber = kitchenNumbers;
                                }

                                if (viewModel.isEnableDeptName.IsChecked.Value)
                                {
                                    item.DeptName = viewModel.cbDeptName.Text;
                                }

                                var idBase64 = IdAsBase64(item.Id);
                                var menux = db.MenuKitchens.Where(x=>x.Id == idBase64 && x.MenuType == item.MenuType).FirstOrDefault();
                                if (menux != null)
                                {
                                    if (viewModel.cbModifyKitchenNumbers.IsChecked.Value)
                                    {
                                        menux.KitchenNumber = kitchenNumbers;
                                    }
                                    if (viewModel.isEnableDeptName.IsChecked.Value)
                                    {
                                        menux.DeptName = viewModel.cbDeptName.Text;
                                    }
                                }
                            }
                        }
                        await db.SaveChangesAsync();
                    }
                    
                }
            }
        }
        /// <summary>
        /// Makes sure modifier_groups is an array: it is added when absent and replaced when it is
        /// JSON null. An existing array, or any other value, is left alone.
        /// </summary>
        private void AddOrSetModifierGroups(JObject jsonObj)
        {
            var jsonToken = jsonObj["modifier_groups"];
            // 如果不存在"modifier_groups"字段，增加它
            if (jsonToken == null)
            {
                jsonObj.Add("modifier_groups", new JArray());
            }
            // 如果存在誒"modifier_groups"字段，但是為null，重新設置為List
            else if (jsonToken.Type == JTokenType.Null)
            {
                jsonObj["modifier_groups"] = new JArray();
            }
        }
        private void AddOrSetMenuType(JObject jsonObj)
        {
            // Sets menu_type to the configured type only when the field is missing or null, so an
            // existing value is kept.
            var menuType = "MENU_TYPE_FULFILLMENT_DELIVERY";
            if (Configuration.UsedMenuTypeSelected == 1)
            {
                menuType = "MENU_TYPE_FULFILLMENT_PICK_UP";
            }
            
            var jsonToken = jsonObj["menu_type"];
            // 如果不存在"menu_type"字段，增加它
            if (jsonToken == null)
            {
                jsonObj.Add("menu_type", menuType);
            }
            // 如果存在誒"menu_type"字段，但是為null，重新設置為菜單類型
            else if (jsonToken.Type == JTokenType.Null)
            {
                jsonObj["menu_type"] = menuType;
            }
        }
        /// <summary>
        /// 检查菜单，修正格式
        /// </summary>
        /// <returns></returns>
        private string ModifyMenus(string jsonString)
        {
            // Parses the downloaded menu, applies both fixes, and serialises it again without
            // indentation.
            var jMenuDocument = JObject.Parse(jsonString);
            // 增加或置空modifier_groups
            AddOrSetModifierGroups(jMenuDocument);
            // 增加或配置menu_type
            AddOrSetMenuType(jMenuDocument);
            // 结果
            return JsonConvert.SerializeObject(jMenuDocument);
        }
        private async void DownloadButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // If the request returns nothing, menus stays empty; the save dialog still opens
                // and would write an empty file.
                var menus = "";
                var viewModel = new WaitProgressDialogViewModel
                {
                    PromptText = $"Download Uber Eats({CurrentStore.name}) Menus，Please...",
                    Style = Application.Current.FindResource("MaterialDesignCircularProgressBar") as Style,
                    IsIndeterminate = true,
                    Width = 50,
                    Height = 50
                };
                
                // The opened handler fetches and fixes the menu, then closes the dialog. The
                // closing handler waits one second and cancels the dialog's token. Because Show is
                // awaited, the save dialog opens only after the progress dialog has closed.
                await DialogHost.Show(viewModel, "dialogHost",
                    async (s, args) =>
                    {
                        try
                        {
                            var menuType = "MENU_TYPE_FULFILLMENT_DELIVERY";
                            if (Configuration.UsedMenuTypeSelected == 1)
                            {
                                menuType = "MENU_TYPE_FULFILLMENT_PICK_UP";
                            }
                            menus = await UberEatsClient.Instance.GetStoreMenus(Configuration.StoreId, menuType);
                            if (!string.IsNullOrEmpty(menus))
                            {
                                menus = ModifyMenus(menus);
                            }

                            DialogHost.Close("dialogHost");
                        }
                        catch (OperationCanceledException ex)
                        {
                            Log.Warning(ex.Message);
                        }
                    },
                    async (s, args) =>
                    {
                        await Task.Delay(1000);
                        viewModel.cts?.Cancel();
                    });
                
                // Defaults to a Menus folder beside the executable and to a file name made of the
                // store name, an underscore and a yyyyMMdd_HHmmss timestamp.
                var dialog = new SaveFileDialog
                {
                    DefaultExt = ".json", // Required file extension 
                    InitialDirectory = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + @"\Menus", // dir
                    Filter = "(*.json, *.xml) | *.json; *.xml | ALL(*.*) | *.*", // Optional file extensions
                    FileName = CurrentStore.name + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss"), // Default file name
                    Title = $"Save Store Menu：{CurrentStore.name} - {CurrentStore.store_id}"
                };
                
                // Cancelling gives false and nothing is written. Otherwise any existing file is
                // overwritten, not appended to, as UTF-8 with a byte order mark.
                bool? result = dialog.ShowDialog();
                if (result.Value)
                {
                    using (StreamWriter streamWriter = new StreamWriter(
                               dialog.FileName,
                               false,
                               System.Text.Encoding.UTF8))
                    {
                        streamWriter.Write(menus);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure in this handler, including a null store or a dialog error, is only
                // logged.
                Log.Error(ex.Message);
            }
        }

        // 只有使用管理权限才能操作
        private async Task<bool> CheckUseAdmin()
        {
            // Returns true, after telling the user, when administrator mode is off. Callers treat
            // true as the signal to stop.
            if (!Configuration.UseAdmin)
            {
                var infoModel = new InformationDialogViewModel
                {
                    PromptText = $"Please select the administrator permission to perform the operation.",
                };
                await DialogHost.Show(infoModel, "dialogHost");
                return true;
            }

            return false;
        }

        // 上传菜单到Uber Eats
        private async void UploadButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Upload is allowed only in administrator mode.
            var useAdmin = await this.CheckUseAdmin();
            if(useAdmin == true) return;
            
            try
            {
                var storeId = Configuration.StoreId;
                // Read the current store information on the main window and record it in the static variable of the form.
                if (CurrentStore == null)
                {
                    CurrentStore = await this.GetCurrentStore();
                }
                var dialog = new OpenFileDialog
                {
                    DefaultExt = ".json", // Required file extension 
                    InitialDirectory = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + @"\Menus",
                    Filter = "(*.json, *.xml) | *.json; *.xml | ALL(*.*) | *.*", // Optional file extensions
                    FileName = CurrentStore.name??"", // Default file name
                    Title = $"Choose Store Menu：{CurrentStore.name} - {CurrentStore.store_id}",
                };
                bool? result = dialog.ShowDialog();
                if (result.Value)
                {
                    var jsonContent = string.Empty;
                    // Whole lines whose trimmed text starts with // are skipped. The remaining
                    // lines are joined with no separator, so a comment that follows JSON on the
                    // same line is kept.
                    var jsonLineArray = File.ReadAllLines(dialog.FileName);
                    foreach (var jsonLine in jsonLineArray)
                    {
                        // 跳過注釋行
                        if (!jsonLine.Trim().StartsWith("//"))
                        {
                            jsonContent += jsonLine.Replace(Environment.NewLine, "");
                        }
                    }
                    // Uses the same dialog pattern as download: the upload runs in the opened
                    // handler, and the closing handler cancels the token one second after closing
                    // starts.
                    var viewModel = new WaitProgressDialogViewModel
                    {
                        PromptText = $"Upload Uber Eats({CurrentStore.name}) Menus，Please...",
                        Style = Application.Current.FindResource("MaterialDesignCircularProgressBar") as Style,
                        Width = 50,
                        Height = 50,
                        IsIndeterminate = true
                    };

                    await DialogHost.Show(viewModel, "dialogHost",
                        async (s, args) =>
                        {
                            try
                            {
                                // The file content is sent as it was read; it does not go through
                                // ModifyMenus.
                                await UberEatsClient.Instance.UploadStoreMenus(storeId, jsonContent);
                                DialogHost.Close("dialogHost");
                            }
                            catch (OperationCanceledException ex)
                            {
                                Log.Warning(ex.Message);
                            }
                        },
                        async (s, args) =>
                        {
                            await Task.Delay(1000);
                            viewModel.cts?.Cancel();
                        });
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message);
            }
        }

        private async void Button_Clear(object sender, RoutedEventArgs e)
        {
            var useAdmin = await this.CheckUseAdmin();
            if(useAdmin == true) return;
            
            // Deletes every local menu row, first through the context and then with a raw SQL
            // delete on table_uber_menux_kitchen, and then tells the user to set up again.
            // Database errors are shown in a message box.
            using (var db = new MenuManagerDb(Configuration.PosSource))
            {
                try
                {
                    db.Database.CreateIfNotExists();
                    // 清除Menu Table Row
                    foreach (var mnk in db.MenuKitchens)
                    {
                        db.MenuKitchens.Remove(mnk);
                    }
                    db.SaveChanges();
                    await db.Database.ExecuteSqlCommandAsync("delete from table_uber_menux_kitchen;");
                    MainSnackbar.MessageQueue?.Enqueue("The downloaded ubereats menu has been cleared and you must re-download and set up. ");
                }
                catch (Exception ex)
                {
                    System.Windows.MessageBox.Show("Unable to access the database:\n\r" + ex.Message);
                }
            }
        }

        /// <summary>
        /// 读取Menu菜单，并分组显示，异步
        /// </summary>
        private async void Button_Query(object sender, RoutedEventArgs e)
        {
            //清空Menu列表
            lvMenus.ItemsSource = null;
            // Progress goes to 5 before the store is read and 10 after it. GetCurrentStoreMenus
            // then advances it per item, it reaches 95 after binding, and the closing handler sets
            // 100.
            var model = new WaitProgressDialogViewModel();
            await DialogHost.Show(model, "dialogHost", 
                async delegate(object s, DialogOpenedEventArgs args)
                {
                    try
                    {
                        // Not awaited, so the linear progress animation runs alongside the loading
                        // until the token is cancelled.
                        model.RunLongTaskWaitLinearProgressBarAsync(model.cts.Token);
                        
                        model.Value = 5;
                        model.PromptText = "Load Current Store Info...";
                        // 显示当前商铺信息，打印当前餐厅Id
                        await ShowCurrentStore();
                        model.Value = 10;
                        
                        // Shows fallback text in the title and log when no store was read.
                        Title = CurrentStore?.name ?? "Please check that the network is normal.";
                        Serilog.Log.Information(CurrentStore?.web_url ?? "Please check that the network is normal.");

                        model.PromptText = "Load Current Store Menus...";
                        // 读取Menu菜单内容
                        var list = await GetCurrentStoreMenus(model);
                        // 为ListView绑定数据
                        var sourceView = new ListCollectionView(list);
                        // Grouping by the Categorie property shows items under their category
                        // titles, with unreferenced items under "ModifierGroups".
                        sourceView.GroupDescriptions.Add(new PropertyGroupDescription("Categorie"));
                        lvMenus.ItemsSource = sourceView;
                        
                        model.Value = 95;
                        // 填充Categories修改分类
                        Categories.Clear();
                        // Rebuilt from the fresh menu, in id order, for the batch-modify dialog.
                        foreach (var item in CurrentStoreMenus.Categories.OrderBy(x=>x.Id))
                        {
                            Categories.Add(item.Id, item.Title.Translations.En);
                        }

                        DialogHost.Close("dialogHost");
                        // Reached only when every step above succeeded, so batch modify is enabled
                        // only after a full load.
                        IsReadyModify = true;
                    }
                    catch (OperationCanceledException ex)
                    {
                        // Cancellation from the per-item delay, once the dialog has begun closing,
                        // is only logged as a warning.
                        Log.Warning(ex.Message);
                    }
                    catch (Exception ex)
                    {
                        // Other errors are logged and the dialog is closed, leaving the list empty
                        // and IsReadyModify unchanged.
                        Log.Error(ex.Message);
                        DialogHost.Close("dialogHost");
                    }
                },
                async delegate(object s, DialogClosingEventArgs args)
                {
                    // The closing handler shows the last prompt, waits one second, fills the bar
                    // and then cancels the token shared with the loading work.
                    model.PromptText = "Download Menu Images...";
                    await Task.Delay(1000);
                    model.Value = 100;
                    model.cts?.Cancel();
                });
        }

        /// <summary>
        /// 显示当前餐厅信息，打印当前餐厅Id
        /// </summary>
        private async Task ShowCurrentStore()
        {
            // IsReady stays false if the fetch throws, because the exception leaves before the
            // last line; callers catch and log it.
            IsReady = false;
            CurrentStore = await GetCurrentStore();
            Title = CurrentStore?.name ?? "Please check that the network is normal.";
            Serilog.Log.Information(CurrentStore?.web_url ?? "Please check that the network is normal.");
            IsReady = true;
        }


        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // 显示当前商铺信息
            try
            {
                // Loads the store at startup; a failure is logged and IsReady stays false.
                await ShowCurrentStore();
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message);
            }
        }

        private async void TestUberAPI(object sender, RoutedEventArgs e)
        {
            // Shows the raw result of the provider token request in a message box.
            var result = await UberEatsClient.Instance.GetProviderToken();
            MessageBox.Show(result);
        }

        private async void OpenMenuEditor(object sender, RoutedEventArgs e)
        {
            // Find ListBoxItem which click by Control.ContainerFromElement
            var currentListBoxItem = (ListBoxItem)lvMenus
                .ContainerFromElement((Button)sender);
            if (currentListBoxItem != null)
            {
                var menuItem = (RestaurantMenuViewModel) currentListBoxItem.Content;
                if (menuItem == null) return;
                // A separate copy is edited, so cancelling the dialog leaves the list item
                // unchanged.
                var editorMenuItem = new RestaurantMenuViewModel(menuItem.StoreId, menuItem.Id, menuItem.Title, menuItem.Description, menuItem.ImageUrl,
                    menuItem.Categorie, menuItem.SuspendUntil, menuItem.ImageVisibility, menuItem.MenuType, menuItem.Price)
                {
                    KitchenNumber = menuItem.KitchenNumber,
                    DeptName = menuItem.DeptName,
                    ChineseTitle = menuItem.ChineseTitle
                };
                
                var viewModel = new EditorMenuDialog(editorMenuItem);
                // Any dialog already open on the shared host is closed first, because Show on a
                // host that is already open throws.
                if (DialogHost.IsDialogOpen("dialogHost"))
                {
                    DialogHost.Close("dialogHost");
                }
                
                bool saved = false;
                try
                {
                    saved = (bool) await DialogHost.Show(viewModel, "dialogHost");
                }
                catch (System.Exception ex)
                {
                    Log.Logger.Error(ex.Message);
                    // Logged and then rethrown; in an async void handler the rethrow reaches the
                    // dispatcher.
                    throw;
                }

                // The edit is saved with name updates allowed and IsCreated false, so the edited
                // titles, kitchen number and department overwrite the local row. The list item
                // then takes the same values.
                if (saved == true)
                {
                    // 重新保存新餐廳菜單到本地(寫入或方便本地端讀取)
                    SetPosMenus(editorMenuItem, false, false);
                    
                    // 修改菜單名稱
                    menuItem.Title = editorMenuItem.Title;
                    menuItem.ChineseTitle = editorMenuItem.ChineseTitle;
                    // 更新列表的滑塊數據狀態
                    menuItem.IsSupply = editorMenuItem.IsSupply;
                    // 更新UI控件出菜廚房編號
                    menuItem.KitchenNumber = editorMenuItem.KitchenNumber;
                    // 更新UI控件部門名稱
                    menuItem.DeptName = editorMenuItem.DeptName;
                }
            }
        }

        /// <summary>
        /// 菜單國際化，檢查標題是否中英結合，方便Googl翻譯並更正為smartOrder標題需要的格式
        /// </summary>
        private void Button_QueryTitleContainingChinese(object sender, RoutedEventArgs e)
        {
            var connectionStrings = Configuration.PosSource;
            using (var db = new MenuManagerDb(connectionStrings))
            {
                // The context is disposed after the modal dialog returns, so the dialog can use it
                // only while it is open.
                var viewModel = new UberEatsMenusKitchenDialog(db);
                viewModel.ShowDialog();
            }
        }

        /// <summary>
        /// 系统设置
        /// </summary>
        private async void Button_Settings(object sender, RoutedEventArgs e)
        {
            // After a save, the store is read again with the current configuration, and a read
            // failure is only logged. The snackbar reports whether the settings were saved.
            var viewModel = new SystemSettings();
            var saved = (bool)await DialogHost.Show(viewModel, "dialogHost");
            if (saved == true)
            {
                MainSnackbar.MessageQueue?.Enqueue("System settings have been saved. ");
                try
                {
                    await ShowCurrentStore();
                }
                catch (Exception ex)
                {
                    Log.Error(ex.Message);
                }
            }
            else
            {
                MainSnackbar.MessageQueue?.Enqueue("System settings have been unsaved. ");
            }
        }
    }
}
