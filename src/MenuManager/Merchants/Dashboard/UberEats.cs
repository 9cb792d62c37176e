/*
 * Defines the JSON shapes of store and menu responses, mapped with Newtonsoft attributes or
 * matching property names, and a view model for one menu item in the UI. It also defines
 * UberEatsClient, a lazily created shared client that sends the API calls. Before each API call
 * the client checks its stored token and requests a new client-credentials token when none is
 * held, the old one has expired, or the auth URL, client id or secret has changed. Each call
 * returns the response body, or an empty string after logging a failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Windows;
using Newtonsoft.Json;
using MenuManager.Merchants.Dashboard;
using System.Data;
using System.Text;
using System.Threading.Tasks;
using MenuManager.ConfigurationEx;
using Newtonsoft.Json.Linq;
using Serilog;

namespace MenuManager.Merchants.Dashboard
{
    /// <summary>
    /// Has no attributes, so its lower-case property names match the JSON keys directly.
    /// Coordinates are kept as strings.
    /// </summary>
    public class Location
    {
        public string address { get; set; }

        public string city { get; set; }

        public string country { get; set; }

        public string postal_code { get; set; }

        public string state { get; set; }

        public string latitude { get; set; }

        public string longitude { get; set; }
    }

    public class Pos_data
    {
        public string integration_enabled { get; set; }
    }

    public class Store
    {
        public string name { get; set; }

        public string store_id { get; set; }

        public Location location { get; set; }

        public List<string> contact_emails { get; set; }

        public string raw_hero_url { get; set; }

        public string price_bucket { get; set; }

        /// <summary>
        /// A key missing from the JSON leaves this at 0.
        /// </summary>
        public int avg_prep_time { get; set; }

        public string status { get; set; }

        public string timezone { get; set; }

        public Pos_data pos_data { get; set; }

        public string web_url { get; set; }
    }

    /// <summary>
    /// Wrapper for a response whose store list sits under the "stores" key.
    /// </summary>
    public class Stores
    {
        public List<Store> stores { get; set; }

    }


    public class Price_info
    {
        [JsonProperty(PropertyName = "price")]
        public int Price { get; set; }
    }

    /// <summary>
    /// Only the en_us translation is read; any other language in the JSON is dropped.
    /// </summary>
    public class RestaurantMenuItemTranslations
    {
        [JsonProperty(PropertyName = "en_us")]
        public string En { get; set; }
    }

    public class RestaurantMenuItemTitle
    {
        [JsonProperty(PropertyName = "translations")]
        public RestaurantMenuItemTranslations Translations { get; set; }
    }

    public class RestaurantMenuItem
    {
        [JsonProperty(PropertyName = "id")]
        public string Id { get; set; }
        [JsonProperty(PropertyName = "title")]
        public RestaurantMenuItemTitle Title { get; set; }
        [JsonProperty(PropertyName = "description")]
        public RestaurantMenuItemTitle Description { get; set; }
        [JsonProperty(PropertyName = "image_url")]
        public string ImageUrl { get; set; }
        /// <summary>
        /// Has no JsonProperty attribute and is assigned by code for display rather than taken from
        /// a named menu field.
        /// </summary>
        public Visibility ImageVisibility { get; set; }
        [JsonProperty(PropertyName ="suspension_info")]
        public Suspension_info Suspension_info { get; set; }

        [JsonProperty(PropertyName = "price_info")]
        public Price_info Price_info { get; set; }
    }

    public class RestaurantEntitiesItem
    {
        [JsonProperty(PropertyName = "id")]
        public string Id { get; set; }
    }

    public class RestaurantCategoriesItem
    {
        /// <summary>
        /// A new category starts with an empty entity list and an empty title, and keeps them when
        /// the JSON has no "entities" or "title" key.
        /// </summary>
        public RestaurantCategoriesItem()
        {
            Entities = [];
            Title = new RestaurantMenuItemTitle();
        }

        [JsonProperty(PropertyName = "entities")]
        public List<RestaurantEntitiesItem> Entities { get; set; }
        [JsonProperty(PropertyName = "id")]
        public string Id { get; set; }

        [JsonProperty(PropertyName = "title")]
        public RestaurantMenuItemTitle Title { get; set; }

    }
    public class RestaurantMenu
    {
        [JsonProperty(PropertyName = "items")]
        public List<RestaurantMenuItem> Items { get; set; }

        [JsonProperty(PropertyName = "categories")]
        public List<RestaurantCategoriesItem> Categories { get; set; }
    }

    public class RestaurantMenuViewModel : ClientCoreEx.Configuration.NotifyPropertyChangedEx
    {
        public RestaurantMenuViewModel(string storeId, string id, string title, string description, string imageUrl, string categorie, long suspend_until, Visibility imageVisibility, string menuType, int menuPrice)
        {
            StoreId = storeId;
            Id = id;
            Title = title;
            // Written to the field directly, so the Chinese title starts as a copy of Title
            // without raising a change notification.
            chineseTitle = title;
            Description = description;
            // An empty or null URL falls back to the bundled placeholder image, so the image
            // binding always has a source.
            if (string.IsNullOrEmpty(imageUrl))
                ImageUrl = "pack://application:,,,/Imgs/PictureDoesNotExist.jpg";
            else
                ImageUrl = imageUrl;

            Categorie = categorie;
            // Assigned through the property so IsSupply is derived from it: 0 gives true, and any
            // positive value such as 5 gives false.
            SuspendUntil = suspend_until;
            ImageVisibility = imageVisibility;
            // The image takes 250 units of height only when visible; any other visibility
            // collapses it to 0.
            if (ImageVisibility == Visibility.Visible)
                ImageHeight = 250;
            else
                ImageHeight = 0;

            MenuType = menuType;
            Price = menuPrice;
        }

        public string StoreId
        {
            get { return storeId; }
            set { _ = SetProperty(ref storeId, value); }
        }

        public string Id
        {
            get { return id; }
            set { _ = SetProperty(ref id, value); }
        }

        public string Title
        {
            get { return title; }
            set { _ = SetProperty(ref title, value); }
        }

        public string ChineseTitle
        {
            get { return chineseTitle; }
            set { _ = SetProperty(ref chineseTitle, value); }
        }

        public string Description
        {
            get { return description; }
            set { _ = SetProperty(ref description, value); }
        }

        public string ImageUrl
        {
            get { return imageUrl; }
            set { _ = SetProperty(ref imageUrl, value); }
        }

        public Visibility ImageVisibility
        {
            get { return imageVisibility; }
            set { _ = SetProperty(ref imageVisibility, value); }
        }

        public int ImageHeight
        {
            get { return imageHeight; }
            set { _ = SetProperty(ref imageHeight, value); }
        }

        public string Categorie
        {
            get { return categorie; }
            set { _ = SetProperty(ref categorie, value); }
        }

        public string MenuType
        {
            get { return menuType; }
            set { _ = SetProperty(ref menuType, value); }
        }

        public int Price
        {
            get { return price; }
            set { _ = SetProperty(ref price, value); }
        }

        public string DeptName
        {
            get { return deptName; }
            set { _ = SetProperty(ref deptName, value); }
        }

        public System.Collections.ObjectModel.ObservableCollection<string> Kitchen
        {
            get { return kitchen; }
            set { _ = SetProperty(ref kitchen, value); }
        }

        public bool IsSupply
        {
            get { return isSupply; }
            set
            {
                _ = SetProperty(ref isSupply, value);
            }
        }

        public long SuspendUntil
        {
            get { return suspend_until; }
            set
            {
                _ = SetProperty(ref suspend_until, value);
                // IsSupply follows only from this setter, so setting IsSupply directly can leave
                // the two out of step.
                IsSupply = suspend_until <= 0;
            }
        }

        public string KitchenNumber
        {
            get { return kitchenNumber; }
            set
            {
                _ = SetProperty(ref kitchenNumber, value);
            }
        }

        public List<int> KitchenNumberList
        {
            get
            {
                // Builds a new list of 1 through 100 on every read.
                return [.. Enumerable.Range(1, 100)];
            }
        }

        /// <summary>
        /// Every read opens its own database connection from PosSource and creates the database if
        /// it is missing. It returns each distinct DeptName once, sorted; for example "B", "A", "B"
        /// gives "A", "B".
        /// </summary>
        public List<string> DeptNameList
        {
            get
            {
                string connectString = MenuManager.ConfigurationEx.ClientEx.Configuration.PosSource;
                using MenuManagerDb db = new(connectString);
                _ = db.Database.CreateIfNotExists();

                return db.PosMenux.GroupBy(m => m.DeptName).OrderBy(g => g.Key).Select(g => g.Key).ToList();
            }
        }

        private string storeId;
        private string id;
        private string title;
        private string description;
        private string imageUrl;
        private string categorie;
        private Visibility imageVisibility;
        private int imageHeight;
        private string menuType;
        private int price;
        private string deptName;
        private System.Collections.ObjectModel.ObservableCollection<string> kitchen = [];
        /// <summary>
        /// True by default, matching suspend_until of 0.
        /// </summary>
        private bool isSupply = true;
        private long suspend_until = 0;
        private string chineseTitle;
        /// <summary>
        /// Empty by default, which IsKitchenAndChineseTitleSet counts as unset.
        /// </summary>
        private string kitchenNumber = "";
    }

    /// <summary>
    /// Client of the Uber Eats API. Every call sends the provider token as a bearer token; a call
    /// that fails is logged and returns an empty string.
    /// </summary>
    public class UberEatsClient
    {
        /// <summary>
        /// Created on the first read of Instance, so all callers share one client and one cached
        /// token.
        /// </summary>
        private static readonly Lazy<UberEatsClient> lazy = new(() => new UberEatsClient());

        public static UberEatsClient Instance
        {
            get { return lazy.Value; }
        }

        /// <summary>
        /// One HttpClient is reused for every request this client sends.
        /// </summary>
        private readonly HttpClient httpClient = new HttpClient();
        /// <summary>
        /// Null until a token request succeeds. SendApi also clears it before each refresh.
        /// </summary>
        private string accessToken;
        /// <summary>
        /// The settings the token was issued for; other settings need a new token.
        /// </summary>
        private string accessTokenOwner;
        /// <summary>
        /// MinValue makes the first SendApi treat the token as expired.
        /// </summary>
        private DateTime accessTokenExpires = DateTime.MinValue;

        /// <summary>
        /// Asks for a new provider token and keeps it for the calls below; returns the token response.
        /// </summary>
        public async Task<string> GetProviderToken()
        {
            var configuration = ClientEx.Configuration;
            var form = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                { "client_id", configuration.UberEatsClientId },
                { "client_secret", configuration.UberEatsClientSecret },
                { "grant_type", "client_credentials" },
                { "scope", "eats.store" }
            });
            var result = await Send(HttpMethod.Post, configuration.UberEatsAuthUrl.TrimEnd('/') + "/oauth/v2/token", form, null);
            if (!string.IsNullOrEmpty(result))
            {
                var token = JObject.Parse(result);
                accessToken = (string)token["access_token"];
                accessTokenOwner = TokenOwner();
                // A missing expires_in counts as 0 seconds, which makes the token expire
                // immediately, so the next SendApi asks again. An expires_in of 3600 keeps it for
                // one hour.
                accessTokenExpires = DateTime.UtcNow.AddSeconds((double?)token["expires_in"] ?? 0);
            }
            // On failure the stored token fields are left untouched and the empty body is
            // returned.
            return result;
        }

        public Task<string> GetStore(string storeId)
        {
            return SendApi(HttpMethod.Get, $"/v1/eats/stores/{storeId}", null);
        }

        public Task<string> GetStoreMenus(string storeId, string menuType)
        {
            // menuType goes into the query string as given, with no URL encoding.
            return SendApi(HttpMethod.Get, $"/v2/eats/stores/{storeId}/menus?menu_type={menuType}", null);
        }

        public Task<string> UploadStoreMenus(string storeId, string json)
        {
            // Sends the given JSON text as the PUT body.
            return SendApi(HttpMethod.Put, $"/v2/eats/stores/{storeId}/menus", json);
        }

        /// <summary>
        /// A suspend_until of 0 with no reason lifts the item's suspension.
        /// </summary>
        public Task<string> ReinstatementSupply(string storeId, string itemId)
        {
            return SetSuspension(storeId, itemId, 0, null);
        }

        public Task<string> StopSupplyFor24Hours(string storeId, string itemId)
        {
            // Unix seconds 24 hours ahead; for example, a current time of 1000 gives 87400.
            var suspendUntil = DateTimeOffset.UtcNow.AddHours(24).ToUnixTimeSeconds();
            return SetSuspension(storeId, itemId, suspendUntil, "Suspended for 24 hours");
        }

        /// <summary>
        /// Fills a SuspensionInfoDTO with the end time and reason, then posts it as JSON to the
        /// item's path.
        /// </summary>
        private Task<string> SetSuspension(string storeId, string itemId, long suspendUntil, string reason)
        {
            var suspensionInfo = new SuspensionInfoDTO();
            suspensionInfo.Suspension_info.Suspension.Suspend_until = suspendUntil;
            suspensionInfo.Suspension_info.Suspension.Reason = reason;
            return SendApi(HttpMethod.Post, $"/v2/eats/stores/{storeId}/menus/items/{itemId}", JsonConvert.SerializeObject(suspensionInfo));
        }

        private string TokenOwner()
        {
            var configuration = ClientEx.Configuration;
            // Joins the auth URL, client id and secret. SendApi compares this string on every
            // call, so changing any of the three forces a new token.
            return configuration.UberEatsAuthUrl + " " + configuration.UberEatsClientId + " " + configuration.UberEatsClientSecret;
        }

        private async Task<string> SendApi(HttpMethod method, string path, string json)
        {
            // A new token is fetched when none is held, the settings it was issued for have
            // changed, or its expiry time has passed.
            if (accessToken == null || accessTokenOwner != TokenOwner() || DateTime.UtcNow >= accessTokenExpires)
            {
                // Cleared first so a failed refresh leaves no usable token, and the next call
                // tries again.
                accessToken = null;
                if (string.IsNullOrEmpty(await GetProviderToken())) return string.Empty;
            }
            // A null json means the request is sent without a body.
            var content = json == null ? null : new StringContent(json, Encoding.UTF8, "application/json");
            return await Send(method, ClientEx.Configuration.UberEatsApiUrl.TrimEnd('/') + path, content, accessToken);
        }

        /// <summary>
        /// Adds a bearer header only when a token is given and returns the body only for a success
        /// status. A failure status is logged with its code and body, and an exception is logged
        /// with its details. Both cases return an empty string, so callers cannot tell the two
        /// apart.
        /// </summary>
        private async Task<string> Send(HttpMethod method, string url, HttpContent content, string bearerToken)
        {
            try
            {
                using (var request = new HttpRequestMessage(method, url) { Content = content })
                {
                    if (bearerToken != null)
                    {
                        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);
                    }
                    using (var response = await httpClient.SendAsync(request))
                    {
                        // The body is read before the status check so an error response can be
                        // logged with its text.
                        var body = await response.Content.ReadAsStringAsync();
                        if (response.IsSuccessStatusCode)
                        {
                            return body;
                        }
                        Log.Error($"[UberEatsClient] {method} {url}: {(int)response.StatusCode} {body}");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, $"[UberEatsClient] {method} {url}: {ex.Message}");
            }
            return string.Empty;
        }
    }
}
