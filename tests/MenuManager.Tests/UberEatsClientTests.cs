using System;
using System.Linq;
using System.Threading.Tasks;
using MenuManager.ConfigurationEx;
using MenuManager.Merchants.Dashboard;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MenuManager.Tests
{
    /// <summary>
    /// UberEatsClient against the stand-in API server that the test command starts.
    /// </summary>
    [Collection("ClientEx")]
    public class UberEatsClientTests
    {
        /// <summary>
        /// Must equal store_id in the server's seed; any other id gets 404 from every store route.
        /// </summary>
        private const string StoreId = "7d5f0c52-3a4e-4c3f-9d1b-2f1a6a3e9b10";
        private const string Delivery = "MENU_TYPE_FULFILLMENT_DELIVERY";
        private const string PickUp = "MENU_TYPE_FULFILLMENT_PICK_UP";

        public UberEatsClientTests()
        {
            var url = Environment.GetEnvironmentVariable("UBEREATS_API_URL") ?? "http://127.0.0.1:5089";
            ClientEx.Configuration.UberEatsApiUrl = url;
            ClientEx.Configuration.UberEatsAuthUrl = url;
            ClientEx.Configuration.UberEatsClientId = Environment.GetEnvironmentVariable("UBEREATS_CLIENT_ID") ?? "test-client";
            ClientEx.Configuration.UberEatsClientSecret = Environment.GetEnvironmentVariable("UBEREATS_CLIENT_SECRET") ?? "test-secret";
        }

        // RestaurantMenu's items hold a WPF Visibility, which does not load under Mono; the menus
        // are read as JSON here.
        private static async Task<JObject> GetMenu(string menuType)
        {
            // GetStoreMenus returns the response body as a string, which is parsed here.
            return JObject.Parse(await UberEatsClient.Instance.GetStoreMenus(StoreId, menuType));
        }

        private static JToken Item(JObject menu, string id)
        {
            // Single throws if the id is missing or listed twice, which fails the test.
            return menu["items"].Single(i => (string)i["id"] == id);
        }

        [Fact]
        public async Task TheStoreComesBack()
        {
            var store = JsonConvert.DeserializeObject<Store>(await UberEatsClient.Instance.GetStore(StoreId));
            Assert.Equal(StoreId, store.store_id);
            Assert.Equal("Golden Dragon Kitchen", store.name);
            Assert.StartsWith("https://", store.web_url);
        }

        [Fact]
        public async Task EachMenuTypeComesBack()
        {
            var delivery = await GetMenu(Delivery);
            // Counts and ids are those of the seed's delivery and pick-up menus.
            Assert.Equal(5, delivery["items"].Count());
            Assert.Equal(new[] { "appetizers", "mains" }, delivery["categories"].Select(c => (string)c["id"]));
            var pickUp = await GetMenu(PickUp);
            Assert.Equal(new[] { "item-wings" }, pickUp["items"].Select(i => (string)i["id"]));
            Assert.Equal(new[] { "appetizers" }, pickUp["categories"].Select(c => (string)c["id"]));
        }

        [Fact]
        public async Task AnUploadedMenuIsReadBack()
        {
            var menu = await GetMenu(PickUp);
            // Set explicitly because the server files an upload under its menu_type and treats a
            // missing one as delivery, which would replace the wrong menu.
            menu["menu_type"] = PickUp;
            menu["items"][0]["price_info"]["price"] = 1049;
            await UberEatsClient.Instance.UploadStoreMenus(StoreId, menu.ToString());

            Assert.Equal(1049, (int)Item(await GetMenu(PickUp), "item-wings")["price_info"]["price"]);
            // The server keeps a separate copy per menu type, so the delivery menu's item-wings
            // keeps its own price.
            Assert.NotEqual(1049, (int)Item(await GetMenu(Delivery), "item-wings")["price_info"]["price"]);
        }

        [Fact]
        public async Task StopSupplyThenReinstatementShowInTheMenu()
        {
            await UberEatsClient.Instance.StopSupplyFor24Hours(StoreId, "item-fried-rice");
            var suspendUntil = (long)Item(await GetMenu(Delivery), "item-fried-rice")["suspension_info"]["suspension"]["suspend_until"];
            // dayAhead is taken after the call, so the stored value is expected to be equal or
            // earlier; the 120-second window allows for the time the call and the read take.
            var dayAhead = DateTimeOffset.UtcNow.AddHours(24).ToUnixTimeSeconds();
            Assert.InRange(suspendUntil, dayAhead - 120, dayAhead);

            await UberEatsClient.Instance.ReinstatementSupply(StoreId, "item-fried-rice");
            // Reinstatement sends suspend_until 0, which the server accepts because it only
            // requires the field to be present.
            Assert.Equal(0, (long)Item(await GetMenu(Delivery), "item-fried-rice")["suspension_info"]["suspension"]["suspend_until"]);
        }

        [Fact]
        public async Task AWrongClientSecretGivesEmptyResults()
        {
            var secret = ClientEx.Configuration.UberEatsClientSecret;
            try
            {
                ClientEx.Configuration.UberEatsClientSecret = "wrong-secret";
                // The server refuses the token request with 401, and each call is expected to give
                // an empty string rather than throw.
                Assert.Equal(string.Empty, await UberEatsClient.Instance.GetProviderToken());
                Assert.Equal(string.Empty, await UberEatsClient.Instance.GetStore(StoreId));
                Assert.Equal(string.Empty, await UberEatsClient.Instance.GetStoreMenus(StoreId, Delivery));
            }
            finally
            {
                // Restored so that later tests in the collection get tokens again.
                ClientEx.Configuration.UberEatsClientSecret = secret;
            }
        }
    }
}
