// Stand-in for the Uber Eats API: the calls MenuManager makes, on the state of one store that it
// reads from a seed file (seed.json beside it, or --Seed). Tokens are issued by the
// client-credentials grant to the one client id and secret it is started with (--ClientId and
// --ClientSecret, or the environment variables of those names), and every API call needs one.
// Start it with: dotnet run --project stubs/UberEatsApi -- --urls http://127.0.0.1:5089 --ClientId ID --ClientSecret SECRET
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;

var app = WebApplication.CreateBuilder(args).Build();
var clientId = app.Configuration["ClientId"];
var clientSecret = app.Configuration["ClientSecret"];
var seed = JsonNode.Parse(File.ReadAllText(app.Configuration["Seed"] ?? Path.Combine(AppContext.BaseDirectory, "seed.json")));
var store = seed["store"].AsObject();
var storeId = (string)store["store_id"];
// The store's menus by menu type.
var menus = seed["menus"].AsArray().ToDictionary(m => (string)m["menu_type"], m => m.DeepClone().AsObject());
var tokens = new HashSet<string>();
var state = new object();

app.MapPost("/oauth/v2/token", (HttpRequest request) =>
{
    var form = request.Form;
    if (form["grant_type"] != "client_credentials") return Results.BadRequest(new { error = "unsupported_grant_type" });
    if (form["client_id"] != clientId || form["client_secret"] != clientSecret) return Results.Json(new { error = "invalid_client" }, statusCode: 401);
    var token = Guid.NewGuid().ToString("N");
    lock (state) tokens.Add(token);
    return Results.Json(new { access_token = token, token_type = "Bearer", expires_in = 2592000, scope = form["scope"].ToString() });
});

// Every API call needs a token that was issued here.
app.Use(async (context, next) =>
{
    if (context.Request.Path.StartsWithSegments("/v1") || context.Request.Path.StartsWithSegments("/v2"))
    {
        var authorization = context.Request.Headers.Authorization.ToString();
        bool issued;
        lock (state) issued = authorization.StartsWith("Bearer ") && tokens.Contains(authorization.Substring(7));
        if (!issued)
        {
            context.Response.StatusCode = 401;
            await context.Response.WriteAsJsonAsync(new { code = "unauthorized", message = "Invalid OAuth 2.0 credentials provided." });
            return;
        }
    }
    await next();
});

IResult NotFound() => Results.Json(new { code = "not_found", message = "Store or item not found." }, statusCode: 404);

app.MapGet("/v1/eats/stores/{id}", (string id) =>
{
    if (id != storeId) return NotFound();
    lock (state) return Results.Text(store.ToJsonString(), "application/json");
});

app.MapGet("/v2/eats/stores/{id}/menus", (string id, string menu_type) =>
{
    lock (state)
    {
        if (id != storeId || !menus.TryGetValue(menu_type ?? "MENU_TYPE_FULFILLMENT_DELIVERY", out var menu)) return NotFound();
        return Results.Text(menu.ToJsonString(), "application/json");
    }
});

// The uploaded menu replaces the store's menu of its menu type.
app.MapPut("/v2/eats/stores/{id}/menus", async (string id, HttpRequest request) =>
{
    if (id != storeId) return NotFound();
    JsonObject menu;
    try
    {
        menu = JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync())?.AsObject();
    }
    catch (Exception ex) when (ex is System.Text.Json.JsonException || ex is InvalidOperationException)
    {
        return Results.BadRequest(new { code = "invalid_argument", message = ex.Message });
    }
    if (menu == null || menu["items"] is not JsonArray || menu["categories"] is not JsonArray)
    {
        return Results.BadRequest(new { code = "invalid_argument", message = "A menu needs items and categories." });
    }
    var menuType = (string)menu["menu_type"] ?? "MENU_TYPE_FULFILLMENT_DELIVERY";
    menu["menu_type"] = menuType;
    lock (state) menus[menuType] = menu;
    return Results.NoContent();
});

// Sets the item's suspension in every menu of the store that holds it.
app.MapPost("/v2/eats/stores/{id}/menus/items/{itemId}", async (string id, string itemId, HttpRequest request) =>
{
    var body = JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync());
    var suspensionInfo = body?["suspension_info"];
    if (suspensionInfo?["suspension"]?["suspend_until"] == null)
    {
        return Results.BadRequest(new { code = "invalid_argument", message = "suspension_info.suspension.suspend_until is required." });
    }
    lock (state)
    {
        var items = id != storeId ? [] : menus.Values.SelectMany(m => m["items"].AsArray()).Where(i => (string)i["id"] == itemId).ToList();
        if (items.Count == 0) return NotFound();
        foreach (var item in items) item["suspension_info"] = suspensionInfo.DeepClone();
    }
    return Results.NoContent();
});

app.Run();
