/*
 * Stands in for the panel's HTTP transport in tests. A test registers a canned status, JSON body
 * and optional total count for each method and path with On, builds the plug-in through Plugin,
 * and then inspects Sent. Every request is recorded before routing, so even calls that get 404
 * show up in Sent. Single asserts that a call happened exactly once.
 */
using System.Net;
using System.Text;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Registrar;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Renrelia.Plugins.Gandi.Tests;

/// <summary>The panel's transport in a test: answers each method and path with the status and JSON set on it
/// (404 otherwise) and keeps every request that was sent.</summary>
internal sealed class GandiFake : HttpMessageHandler, IPanelTransport
{
    public const string Token = "test-token";

    /// <summary>
    /// Keyed "METHOD /path" on the path without its query, so the query never affects matching;
    /// registering the same key again replaces the earlier reply.
    /// </summary>
    private readonly Dictionary<string, (HttpStatusCode Status, string? Json, long? Total)> _routes = [];

    public List<SentRequest> Sent { get; } = [];

    public static RegistrarConnection Connection { get; } = new(Token, null, true);

    public static RegistrarDomain ExampleCom { get; } = new("example.com");

    public GandiFake On(string method, string path, HttpStatusCode status, string? json = null, long? total = null)
    {
        // Returns the fake itself so routes can be chained; a non-null total is sent back as a
        // Total-Count header.
        _routes[method + " " + path] = (status, json, total);
        return this;
    }

    /// <summary>
    /// The client does not dispose this handler, so the routes and recorded requests outlive any
    /// client made here.
    /// </summary>
    public HttpClient CreateClient() => new(this, disposeHandler: false);

    /// <summary>
    /// The configuration holds only pricingTlds, which is null when not given, and the fake itself
    /// is passed as the transport.
    /// </summary>
    public GandiRegistrarPlugin Plugin(ILogger<GandiRegistrarPlugin>? logger = null, string? pricingTlds = null) => new(
        new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["pricingTlds"] = pricingTlds }).Build(),
        logger ?? new ListLogger(),
        this);

    /// <summary>The one request sent with <paramref name="method"/> to <paramref name="path"/>.</summary>
    public SentRequest Single(string method, string path) =>
        Assert.Single(Sent, sent => sent.Method == method && sent.Path == path);

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var uri = request.RequestUri!;
        // The body is read before recording, so Sent holds the JSON exactly as the plug-in
        // serialized it, or null for a call with no body.
        var body = request.Content is null ? null : await request.Content.ReadAsStringAsync(ct);
        Sent.Add(new(request.Method.Method, uri.AbsolutePath, uri.Query, body));
        var response = new HttpResponseMessage(HttpStatusCode.NotFound) { RequestMessage = request };
        // A GET to /v5/x?per_page=1 matches the route "GET /v5/x" and is recorded with Query
        // "?per_page=1".
        if (_routes.TryGetValue(request.Method.Method + " " + uri.AbsolutePath, out var route))
        {
            response.StatusCode = route.Status;
            // A route without JSON still gets an empty body typed as JSON.
            response.Content = new StringContent(route.Json ?? string.Empty, Encoding.UTF8, "application/json");
            if (route.Total is { } total)
            {
                // Invariant culture writes plain digits, and a negative total such as -1 is
                // written as given.
                response.Headers.Add("Total-Count", total.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
        }

        return response;
    }
}

/// <summary>One request as the fake received it.</summary>
internal sealed record SentRequest(string Method, string Path, string Query, string? Body);

/// <summary>A logger that keeps the messages written to it.</summary>
internal sealed class ListLogger : ILogger<GandiRegistrarPlugin>
{
    public List<string> Messages { get; } = [];

    public IDisposable? BeginScope<TState>(TState state)
        where TState : notnull => null;

    public bool IsEnabled(LogLevel logLevel) => true;

    /// <summary>
    /// Only the formatted text is kept; level, event and scope are dropped, and because IsEnabled
    /// is always true every level arrives here.
    /// </summary>
    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter) =>
        Messages.Add(formatter(state, exception));
}
