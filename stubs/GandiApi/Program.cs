// Stand-in for Gandi's v5 API: answers only the routes the plug-in calls, in the JSON shapes of its wire
// records, keeping its state in memory while it runs. Start it with `dotnet run --project stubs/GandiApi`.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using GandiApi;

// Imitates the Gandi v5 routes the plug-in calls, as a minimal web app that writes snake_case JSON
// and leaves null fields out. A middleware turns away any request whose bearer token differs from
// the configured one, and any request whose sharing_id names another organization. It then runs
// one handler at a time through the gate of a single in-memory store, which holds the domains, the
// pending transfers, the record sets and the forwards. All of that state is lost when the process
// stops.
var builder = WebApplication.CreateBuilder(args);
builder.Services.ConfigureHttpJsonOptions(options =>
{
    options.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower;
    options.SerializerOptions.DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull;
});
var app = builder.Build();
var settings = app.Configuration.GetSection("Gandi").Get<StandInSettings>() ?? new StandInSettings();
var store = new GandiStore();
const int DefaultTtl = 10800;

// Every request: the bearer token must match, and a sharing_id must be the organization's.
app.Use(async (context, next) =>
{
    if (context.Request.Headers.Authorization.ToString() != "Bearer " + settings.Token)
    {
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        return;
    }

    if (context.Request.Query.TryGetValue("sharing_id", out var sharingId)
        && !string.Equals(sharingId.ToString(), settings.OrganizationId, StringComparison.OrdinalIgnoreCase))
    {
        context.Response.StatusCode = StatusCodes.Status403Forbidden;
        return;
    }

    // Handlers run one at a time over the shared state.
    await store.Gate.WaitAsync(context.RequestAborted);
    try
    {
        await next(context);
    }
    finally
    {
        store.Gate.Release();
    }
});

var v5 = app.MapGroup("/v5");

IResult Message(string text, int status = StatusCodes.Status200OK) => Results.Json(new { message = text }, statusCode: status);

IResult Error(int status, string text) => Message(text, status);

// One page of a list, with its Total-Count header.
IResult Page<T>(HttpContext context, IReadOnlyList<T> items)
{
    var page = int.TryParse(context.Request.Query["page"], out var p) && p > 0 ? p : 1;
    var perPage = int.TryParse(context.Request.Query["per_page"], out var n) && n > 0 ? n : 100;
    context.Response.Headers["Total-Count"] = items.Count.ToString(System.Globalization.CultureInfo.InvariantCulture);
    return Results.Json(items.Skip((page - 1) * perPage).Take(perPage).ToList());
}

TldPrice? PriceOf(string name)
{
    var dot = name.LastIndexOf('.');
    return dot > 0 && settings.Prices.TryGetValue(name[(dot + 1)..].ToLowerInvariant(), out var price) ? price : null;
}

bool Years(int years) => years is >= 1 and <= 10;

HeldDomain? Held(string fqdn) => store.Domains.GetValueOrDefault(fqdn);

HeldDomain? OnLiveDns(string fqdn) => Held(fqdn) is { LiveDns: true } domain ? domain : null;

string Key(string name, string type) => name.ToLowerInvariant() + "/" + type.ToUpperInvariant();

v5.MapGet("/domain/check", (string? name, HttpContext context) =>
{
    if (name is null || PriceOf(name) is not { } price)
    {
        return Error(400, "The name's extension is not offered.");
    }

    var processes = context.Request.Query["processes"].Where(p => !string.IsNullOrEmpty(p)).Select(p => p!).DefaultIfEmpty("create");
    var free = !store.Domains.ContainsKey(name) && !store.Transfers.ContainsKey(name);
    var products = new List<object>();
    foreach (var process in processes)
    {
        decimal? amount = process switch { "create" => price.Create, "renew" => price.Renew, "transfer" => price.Transfer, _ => null };
        if (amount is null)
        {
            return Error(400, "Unknown process.");
        }

        products.Add(new
        {
            name,
            process,
            status = free ? "available" : "unavailable",
            prices = new[] { new { duration_unit = "y", min_duration = 1, max_duration = 10, price_before_taxes = amount, options = new { } } },
        });
    }

    return Results.Json(new { currency = settings.Currency, products });
});

v5.MapGet("/domain/domains", (HttpContext context) =>
    Page(context, store.Domains.Values.OrderBy(d => d.Fqdn, StringComparer.Ordinal).Select(d => d.Info()).ToList()));

v5.MapPost("/domain/domains", (CreateDomain body) =>
{
    if (body.Fqdn is null || PriceOf(body.Fqdn) is null || !Years(body.Duration) || body.Owner is null)
    {
        return Error(400, "The name's extension, the duration or the owner is not valid.");
    }

    var fqdn = body.Fqdn.ToLowerInvariant();
    if (store.Domains.ContainsKey(fqdn))
    {
        return Error(409, "The domain is already held.");
    }

    var now = DateTimeOffset.UtcNow;
    var ownNameservers = body.Nameservers is { Count: > 0 };
    store.Domains[fqdn] = new HeldDomain
    {
        Fqdn = fqdn,
        CreatedAt = now,
        RegistryEndsAt = now.AddYears(body.Duration),
        Authinfo = Convert.ToHexString(RandomNumberGenerator.GetBytes(8)),
        Nameservers = ownNameservers ? [.. body.Nameservers!] : [.. GandiStore.LiveDnsNameservers],
        LiveDns = !ownNameservers,
        Contacts = new Contacts(body.Owner, body.Admin ?? body.Owner, body.Tech ?? body.Owner, body.Bill ?? body.Owner),
    };
    return Message("The domain is being created.", StatusCodes.Status202Accepted);
});

v5.MapGet("/domain/domains/{fqdn}", (string fqdn) => Held(fqdn) is { } domain ? Results.Json(domain.Info()) : Results.NotFound());

// Creations finish at once, so no creation is ever in progress.
v5.MapGet("/domain/domains/{fqdn}/createstatus", (string fqdn) => Results.NotFound());

v5.MapPost("/domain/transferin", (TransferIn body) =>
{
    if (body.Fqdn is null || string.IsNullOrEmpty(body.Authinfo) || !Years(body.Duration))
    {
        return Error(400, "The authorisation code or the duration is not valid.");
    }

    if (store.Domains.ContainsKey(body.Fqdn))
    {
        return Error(409, "The domain is already held.");
    }

    store.Transfers[body.Fqdn.ToLowerInvariant()] = body;
    return Message("The transfer is pending.", StatusCodes.Status202Accepted);
});

// Transfers here never move past pending and never become held domains, whereas Gandi takes an
// accepted transfer on through its later steps.
v5.MapGet("/domain/transferin/{fqdn}", (string fqdn) =>
    store.Transfers.ContainsKey(fqdn) ? Results.Json(new { fqdn, step = "pending" }) : Results.NotFound());

v5.MapPost("/domain/domains/{fqdn}/renew", (string fqdn, DurationBody body) =>
{
    if (Held(fqdn) is not { } domain)
    {
        return Results.NotFound();
    }

    if (!Years(body.Duration))
    {
        return Error(400, "The duration is not valid.");
    }

    domain.RegistryEndsAt = domain.RegistryEndsAt.AddYears(body.Duration);
    return Message("The domain is being renewed.", StatusCodes.Status202Accepted);
});

v5.MapGet("/domain/domains/{fqdn}/nameservers", (string fqdn) => Held(fqdn) is { } domain ? Results.Json(domain.Nameservers) : Results.NotFound());

v5.MapPut("/domain/domains/{fqdn}/nameservers", (string fqdn, NameserversBody body) =>
{
    if (Held(fqdn) is not { } domain)
    {
        return Results.NotFound();
    }

    if (body.Nameservers is not { Count: > 0 and <= 13 } nameservers)
    {
        return Error(400, "A domain takes 1 to 13 nameservers.");
    }

    domain.Nameservers = [.. nameservers];
    // The domain stays on LiveDNS only while it keeps LiveDNS's own nameservers.
    domain.LiveDns = nameservers.ToHashSet(StringComparer.OrdinalIgnoreCase).SetEquals(GandiStore.LiveDnsNameservers);
    return Message("The nameservers are updated.", StatusCodes.Status202Accepted);
});

v5.MapPatch("/domain/domains/{fqdn}/status", (string fqdn, TransferLock body) =>
{
    if (Held(fqdn) is not { } domain)
    {
        return Results.NotFound();
    }

    domain.Status.Remove("clientTransferProhibited");
    if (body.ClientTransferProhibited)
    {
        domain.Status.Add("clientTransferProhibited");
    }

    return Message("The status is updated.");
});

v5.MapPatch("/domain/domains/{fqdn}/autorenew", (string fqdn, Autorenew body) =>
{
    if (Held(fqdn) is not { } domain)
    {
        return Results.NotFound();
    }

    domain.Autorenew = body.Enabled;
    return Message("The auto-renewal is updated.");
});

v5.MapGet("/domain/domains/{fqdn}/contacts", (string fqdn) => Held(fqdn) is { } domain ? Results.Json(domain.Contacts) : Results.NotFound());

v5.MapPut("/domain/domains/{fqdn}/contacts/owner", (string fqdn, OwnerUpdate body) =>
{
    if (Held(fqdn) is not { Contacts.Owner: { } owner } domain)
    {
        return Results.NotFound();
    }

    domain.Contacts = domain.Contacts with
    {
        Owner = owner with
        {
            Country = body.Country, Email = body.Email, Streetaddr = body.Streetaddr, City = body.City,
            Zip = body.Zip, State = body.State, Phone = body.Phone,
        },
    };
    return Message("The owner is updated.");
});

v5.MapPatch("/domain/domains/{fqdn}/contacts", (string fqdn, Contacts body) =>
{
    if (Held(fqdn) is not { } domain)
    {
        return Results.NotFound();
    }

    var held = domain.Contacts;
    domain.Contacts = new Contacts(body.Owner ?? held.Owner, body.Admin ?? held.Admin, body.Tech ?? held.Tech, body.Bill ?? held.Bill);
    return Message("The contacts are updated.");
});

v5.MapGet("/domain/domains/{fqdn}/livedns", (string fqdn) =>
    Held(fqdn) is { } domain ? Results.Json(new { current = domain.LiveDns ? "livedns" : "other" }) : Results.NotFound());

v5.MapPost("/domain/domains/{fqdn}/livedns", (string fqdn) =>
{
    if (Held(fqdn) is not { } domain)
    {
        return Results.NotFound();
    }

    domain.LiveDns = true;
    domain.Nameservers = [.. GandiStore.LiveDnsNameservers];
    return Message("The domain is on LiveDNS.", StatusCodes.Status202Accepted);
});

v5.MapGet("/livedns/domains/{fqdn}/records", (string fqdn, HttpContext context) =>
    OnLiveDns(fqdn) is { } domain ? Page(context, domain.Records.Values.ToList()) : Results.NotFound());

v5.MapGet("/livedns/domains/{fqdn}/records/{name}/{type}", (string fqdn, string name, string type) =>
    OnLiveDns(fqdn)?.Records.GetValueOrDefault(Key(name, type)) is { } set ? Results.Json(set) : Results.NotFound());

v5.MapPost("/livedns/domains/{fqdn}/records/{name}/{type}", (string fqdn, string name, string type, RrsetBody body) =>
{
    if (OnLiveDns(fqdn) is not { } domain)
    {
        return Results.NotFound();
    }

    var key = Key(name, type);
    if (domain.Records.ContainsKey(key))
    {
        return Error(409, "The record set already exists.");
    }

    domain.Records[key] = new Rrset(name.ToLowerInvariant(), type.ToUpperInvariant(), body.RrsetTtl ?? DefaultTtl, body.RrsetValues ?? []);
    return Message("The record set is created.", StatusCodes.Status201Created);
});

v5.MapPut("/livedns/domains/{fqdn}/records/{name}/{type}", (string fqdn, string name, string type, RrsetBody body) =>
{
    if (OnLiveDns(fqdn) is not { } domain)
    {
        return Results.NotFound();
    }

    var key = Key(name, type);
    var held = domain.Records.GetValueOrDefault(key);
    domain.Records[key] = new Rrset(
        name.ToLowerInvariant(), type.ToUpperInvariant(), body.RrsetTtl ?? held?.RrsetTtl ?? DefaultTtl, body.RrsetValues ?? []);
    return held is null ? Message("The record set is created.", StatusCodes.Status201Created) : Message("The record set is replaced.");
});

v5.MapDelete("/livedns/domains/{fqdn}/records/{name}/{type}", (string fqdn, string name, string type) =>
    OnLiveDns(fqdn) is { } domain && domain.Records.Remove(Key(name, type)) ? Results.NoContent() : Results.NotFound());

v5.MapGet("/email/forwards/{fqdn}", (string fqdn, HttpContext context) =>
    Held(fqdn) is { } domain ? Page(context, domain.Forwards) : Results.NotFound());

v5.MapPost("/email/forwards/{fqdn}", (string fqdn, Forward body) =>
{
    if (Held(fqdn) is not { } domain)
    {
        return Results.NotFound();
    }

    if (string.IsNullOrEmpty(body.Source) || body.Destinations is not { Count: > 0 })
    {
        return Error(400, "A forward takes a source and destinations.");
    }

    if (domain.Forwards.Any(f => string.Equals(f.Source, body.Source, StringComparison.OrdinalIgnoreCase)))
    {
        return Error(409, "The forward already exists.");
    }

    domain.Forwards.Add(body);
    return Message("The forward is created.", StatusCodes.Status201Created);
});

v5.MapPut("/email/forwards/{fqdn}/{source}", (string fqdn, string source, Forward body) =>
{
    var forwards = Held(fqdn)?.Forwards;
    var index = forwards?.FindIndex(f => string.Equals(f.Source, source, StringComparison.OrdinalIgnoreCase)) ?? -1;
    if (forwards is null || index < 0)
    {
        return Results.NotFound();
    }

    forwards[index] = forwards[index] with { Destinations = body.Destinations ?? [] };
    return Message("The forward is updated.");
});

v5.MapDelete("/email/forwards/{fqdn}/{source}", (string fqdn, string source) =>
    Held(fqdn)?.Forwards.RemoveAll(f => string.Equals(f.Source, source, StringComparison.OrdinalIgnoreCase)) > 0
        ? Results.NoContent()
        : Results.NotFound());

app.Run();
