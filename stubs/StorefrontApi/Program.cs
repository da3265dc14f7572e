// Stand-in for the shop's GraphQL API, which can't be had here: real GraphQL (GraphQL.NET) over
// schema.graphql, every answer computed from data.json and the query's arguments. POST / takes
// {"query": …, "variables": …} and answers {"data": …, "errors": [...]} (400 when nothing ran).
using System.Text.Json.Nodes;
using GraphQL;
using GraphQL.Resolvers;
using GraphQL.SystemTextJson;
using GraphQL.Transport;
using GraphQL.Types;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var root = app.Environment.ContentRootPath;
var data = JsonNode.Parse(File.ReadAllText(app.Configuration["Data"] ?? Path.Combine(root, "data.json")))!.AsObject();
JsonArray List(string name) => data[name]!.AsArray();
IEnumerable<JsonNode> All(string name) => List(name).Select(n => n!);
bool Same(JsonNode? node, string? text) => string.Equals(node?.ToString().Trim('/'), text?.Trim('/'), StringComparison.OrdinalIgnoreCase);

JsonNode? Partner(string? token) => token is null ? null : All("partners").FirstOrDefault(p => Same(p["partnerAccessToken"], token));
JsonNode? ProductById(long id) => All("products").FirstOrDefault(p => (long)p["productId"]! == id);

// A partner's token shows the partner's own prices: its discount off the list price.
decimal Price(JsonNode product, string? partnerToken) =>
    Math.Round((decimal)product["price"]! * (100 - ((int?)Partner(partnerToken)?["discountPercent"] ?? 0)) / 100m, 2);

object ProductView(JsonNode product, string? partnerToken) => new Dictionary<string, object?>
{
    ["productId"] = (long)product["productId"]!,
    ["alias"] = (string?)product["alias"],
    ["name"] = (string?)product["name"],
    ["price"] = Price(product, partnerToken),
    ["productCategories"] = product["categoryIds"]!.AsArray().Select(id => new Dictionary<string, object?>
    {
        ["id"] = (int)id!, ["name"] = (string?)All("categories").First(c => (int)c["id"]! == (int)id!)["name"],
    }).ToList(),
    ["attributes"] = product["attributes"]!.AsArray().Select(a => new Dictionary<string, object?> { ["name"] = (string?)a!["name"], ["value"] = (string?)a["value"] }).ToList(),
};

// Attribute filters, the price range, the sort key and direction, then the page (offset, size).
object Listing(IEnumerable<JsonNode> products, IResolveFieldContext c)
{
    var token = c.GetArgument<string?>("partnerAccessToken");
    var min = c.GetArgument<decimal?>("minimumPrice");
    var max = c.GetArgument<decimal?>("maximumPrice");
    foreach (var filter in c.GetArgument<List<Dictionary<string, object?>>?>("filters") ?? new())
    {
        var values = ((IEnumerable<object?>)filter["values"]!).Select(v => v?.ToString()).ToList();
        products = products.Where(p => p["attributes"]!.AsArray().Any(a => Same(a!["name"], (string?)filter["field"]) && values.Any(v => Same(a["value"], v))));
    }
    products = products.Where(p => (min is null || Price(p, token) >= min) && (max is null || Price(p, token) <= max));
    products = c.GetArgument<string?>("sortKey")?.ToUpperInvariant() switch
    {
        "NAME" => products.OrderBy(p => (string?)p["name"], StringComparer.CurrentCulture),
        "PRICE" => products.OrderBy(p => Price(p, token)),
        _ => products,
    };
    if (c.GetArgument<string?>("sortDirection") == "DESC") products = products.Reverse();
    var list = products.ToList();
    return new Dictionary<string, object?>
    {
        ["totalCount"] = list.Count,
        ["nodes"] = list.Skip(c.GetArgument<int?>("offset") ?? 0).Take(c.GetArgument<int?>("size") ?? 12).Select(p => ProductView(p, token)).ToList(),
    };
}

IEnumerable<JsonNode> Products(JsonNode owner) => owner["productIds"]!.AsArray().Select(id => ProductById((long)id!)!);
object Plain(JsonNode node) => node.AsObject().ToDictionary(kv => kv.Key, kv => (object?)kv.Value?.ToString());
object PartnerView(JsonNode partner) => new Dictionary<string, object?>
{
    ["alias"] = (string?)partner["alias"], ["name"] = (string?)partner["name"], ["type"] = (string?)partner["type"],
    ["partnerAccessToken"] = (string?)partner["partnerAccessToken"], ["discountPercent"] = (int?)partner["discountPercent"],
};

object Uri(string url)
{
    url = url.Trim('/');
    if (All("redirects").FirstOrDefault(r => Same(r["url"], url)) is { } redirect)
        return new Dictionary<string, object?> { ["kind"] = "REDIRECT", ["redirectUrl"] = (string?)redirect["redirectUrl"], ["redirectCode"] = (string?)redirect["redirectCode"] };
    if (All("hotsites").FirstOrDefault(h => Same(h["url"], url)) is { } hotsite)
        return new Dictionary<string, object?> { ["kind"] = "HOTSITE", ["hotsiteSubtype"] = (string?)hotsite["subtype"] };
    if (All("buyLists").FirstOrDefault(b => Same(b["alias"], url)) is not null)
        return new Dictionary<string, object?> { ["kind"] = "BUY_LIST" };
    if (All("products").FirstOrDefault(p => Same(p["alias"], url) || Same(p["productId"], url)) is { } product)
        return new Dictionary<string, object?> { ["kind"] = "PRODUCT", ["productAlias"] = (string?)product["alias"], ["productCategoriesIds"] = product["categoryIds"]!.AsArray().Select(id => (int)id!).ToList() };
    if (All("partners").FirstOrDefault(p => Same(p["alias"], url) || Same("parceiros/" + p["alias"], url)) is { } partner)
        return new Dictionary<string, object?> { ["kind"] = "PARTNER", ["partnerSubtype"] = (string?)partner["type"] };
    return new Dictionary<string, object?> { ["kind"] = "NOT_FOUND" };
}

JsonNode? Customer(string token) => All("customers").FirstOrDefault(c => Same(c["customerAccessToken"], token));
JsonNode? Checkout(Guid id) => All("checkouts").FirstOrDefault(c => Guid.Parse((string)c["checkoutId"]!) == id);
object? CheckoutView(JsonNode? checkout)
{
    if (checkout is null) return null;
    var lines = checkout["products"]!.AsArray().Select(line => (product: ProductById((long)line!["productId"]!)!, quantity: (int)line["quantity"]!)).ToList();
    return new Dictionary<string, object?>
    {
        ["checkoutId"] = Guid.Parse((string)checkout["checkoutId"]!), ["completed"] = (bool)checkout["completed"]!, ["customerId"] = (long?)checkout["customerId"],
        ["products"] = lines.Select(l => new Dictionary<string, object?> { ["productId"] = (long)l.product["productId"]!, ["name"] = (string?)l.product["name"], ["price"] = Price(l.product, null), ["quantity"] = l.quantity }).ToList(),
        ["total"] = lines.Sum(l => Price(l.product, null) * l.quantity),
    };
}

var schema = Schema.For(File.ReadAllText(Path.Combine(root, "schema.graphql")), b =>
{
    void Resolve(string type, string field, Func<IResolveFieldContext, object?> resolver) =>
        b.Types.For(type).FieldFor(field).Resolver = new FuncFieldResolver<object?>(resolver);

    Resolve("Query", "uri", c => Uri(c.GetArgument<string>("url")));
    Resolve("Query", "product", c => ProductById(c.GetArgument<long>("productId")) is { } p ? ProductView(p, c.GetArgument<string?>("partnerAccessToken")) : null);
    Resolve("Query", "hotsite", c => All("hotsites").FirstOrDefault(h => Same(h["url"], c.GetArgument<string>("url"))) is { } h
        ? new Dictionary<string, object?> { ["url"] = (string?)h["url"], ["name"] = (string?)h["name"], ["subtype"] = (string?)h["subtype"], ["products"] = Listing(Products(h), c) }
        : null);
    Resolve("Query", "search", c =>
    {
        var term = c.GetArgument<string>("query");
        return new Dictionary<string, object?>
        {
            ["query"] = term,
            ["redirectUrl"] = (string?)All("searchRedirects").FirstOrDefault(r => Same(r["term"], term))?["redirectUrl"],
            ["products"] = Listing(All("products").Where(p => ((string)p["name"]!).Contains(term, StringComparison.CurrentCultureIgnoreCase)), c),
        };
    });
    Resolve("Query", "buyList", c => All("buyLists").FirstOrDefault(l => (long)l["buyListId"]! == c.GetArgument<long>("buyListId")) is { } l
        ? new Dictionary<string, object?> { ["buyListId"] = (long)l["buyListId"]!, ["alias"] = (string?)l["alias"], ["name"] = (string?)l["name"], ["products"] = Products(l).Select(p => ProductView(p, c.GetArgument<string?>("partnerAccessToken"))).ToList() }
        : null);
    Resolve("Query", "partner", c => Partner(c.GetArgument<string?>("partnerAccessToken")) is { } p ? PartnerView(p) : null);
    Resolve("Query", "partnerByRegion", c =>
    {
        var regionId = c.GetArgument<Dictionary<string, object?>>("input")["regionId"];
        return All("partners").FirstOrDefault(p => Same(p["regionId"], regionId?.ToString())) is { } p ? PartnerView(p) : null;
    });
    Resolve("Query", "partners", c =>
    {
        var aliases = c.GetArgument<List<string>?>("alias");
        var partners = All("partners").Where(p => aliases is null || aliases.Any(a => Same(p["alias"], a)));
        return new Dictionary<string, object?> { ["nodes"] = partners.Take(c.GetArgument<int?>("first") ?? int.MaxValue).Select(PartnerView).ToList() };
    });
    Resolve("Query", "scripts", c => All("scripts").Where(s => c.GetArgument<List<string>?>("pageTypes")?.Any(t => Same(s["pageType"], t)) == true).Select(Plain).ToList());
    Resolve("Query", "shopSettings", c =>
    {
        var names = c.GetArgument<List<string>?>("settingNames");
        return All("shopSettings").Where(s => names is null || names.Count == 0 || names.Any(n => Same(s["name"], n))).Select(Plain).ToList();
    });
    Resolve("Query", "customerAccessTokenDetails", c => Customer(c.GetArgument<string>("customerAccessToken")) is { } customer
        ? new Dictionary<string, object?> { ["isMaster"] = false, ["origin"] = (string?)customer["origin"], ["type"] = (string?)customer["type"], ["validUntil"] = DateTime.UtcNow.AddDays(1).ToString("O"), ["customerId"] = (long)customer["customerId"]! }
        : null);
    Resolve("Query", "customer", c => Customer(c.GetArgument<string>("customerAccessToken")) is { } customer
        ? new Dictionary<string, object?> { ["customerId"] = (long)customer["customerId"]!, ["name"] = (string?)customer["name"], ["email"] = (string?)customer["email"] }
        : null);
    Resolve("Query", "checkoutLite", c => { lock (data) return CheckoutView(Checkout(c.GetArgument<Guid>("checkoutId"))); });
    Resolve("Query", "checkout", c => { lock (data) return CheckoutView(Checkout(c.GetArgument<Guid?>("checkoutId") ?? Guid.Empty)); });
    // The clone is a new open checkout with the same products and no customer yet.
    Resolve("Mutation", "checkoutClone", c =>
    {
        lock (data)
        {
            if (Checkout(c.GetArgument<Guid>("checkoutId")) is not { } source) return null;
            var clone = new JsonObject { ["checkoutId"] = Guid.NewGuid().ToString(), ["completed"] = false, ["customerId"] = null, ["products"] = source["products"]!.DeepClone() };
            List("checkouts").Add(clone);
            return CheckoutView(clone);
        }
    });
});
schema.RegisterType(new GuidGraphType { Name = "Uuid" });
schema.Initialize();
// Every other field reads its value from the dictionary that its parent resolved to.
foreach (var type in schema.AllTypes.OfType<IObjectGraphType>().Where(t => t.Name is not ("Query" or "Mutation") && !t.Name.StartsWith("__")))
    foreach (var field in type.Fields)
        field.Resolver = new FuncFieldResolver<object?>(c => ((IDictionary<string, object?>)c.Source!).TryGetValue(c.FieldDefinition.Name, out var value) ? value : null);

var serializer = new GraphQLSerializer();
var executer = new DocumentExecuter();
app.MapPost("/", async (HttpContext http) =>
{
    var request = await serializer.ReadAsync<GraphQLRequest>(http.Request.Body, http.RequestAborted);
    var result = await executer.ExecuteAsync(o =>
    {
        o.Schema = schema;
        o.Query = request!.Query;
        o.Variables = request.Variables;
        o.OperationName = request.OperationName;
    });
    http.Response.StatusCode = result.Executed ? 200 : 400;
    http.Response.ContentType = "application/json";
    await serializer.WriteAsync(http.Response.Body, result, http.RequestAborted);
});

app.Run();

public partial class Program;
