using System.Net.Http;

namespace Renrelia.Plugins.Gandi.Api;

/// <summary>One API call's shape, before it is written as an HTTP request.</summary>
/// <remarks>
/// Gandi's segments, query pairs and <c>sharing_id</c> rule all live here once, so a new resource is a method
/// on the API class rather than another copy of URI assembly.
/// </remarks>
internal sealed class GandiRequest
{
    private readonly List<KeyValuePair<string, string>> _query = [];

    private GandiRequest(HttpMethod method, IReadOnlyList<string> segments)
    {
        Method = method;
        Segments = segments;
    }

    /// <summary>The HTTP method the call goes out with.</summary>
    public HttpMethod Method { get; }

    /// <summary>
    /// The path segments of the resource, in order, joined below the endpoint root.
    /// </summary>
    public IReadOnlyList<string> Segments { get; }

    /// <summary>The body the call sends as JSON, when it sends one.</summary>
    public object? Body { get; private set; }

    /// <summary>
    /// Whether the call carries <c>sharing_id</c> - every organization endpoint does, and the
    /// organization-free ones do not.
    /// </summary>
    public bool WithSharingId { get; private set; }

    /// <summary>A call with the resource's segments and no body.</summary>
    public static GandiRequest Get(params string[] segments) => new(HttpMethod.Get, segments);

    /// <summary>A <c>POST</c> call.</summary>
    public static GandiRequest Post(params string[] segments) => new(HttpMethod.Post, segments);

    /// <summary>A <c>PUT</c> call.</summary>
    public static GandiRequest Put(params string[] segments) => new(HttpMethod.Put, segments);

    /// <summary>A <c>PATCH</c> call.</summary>
    public static GandiRequest Patch(params string[] segments) => new(HttpMethod.Patch, segments);

    /// <summary>A <c>DELETE</c> call.</summary>
    public static GandiRequest Delete(params string[] segments) => new(HttpMethod.Delete, segments);

    /// <summary>
    /// Adds one query pair.
    /// </summary>
    public GandiRequest WithQuery(string name, string value)
    {
        // Pairs keep the order they were added in, and a repeated name is written once per pair.
        // Nothing is escaped here; RelativeAddress escapes names and values when it writes them.
        _query.Add(new KeyValuePair<string, string>(name, value));
        return this;
    }

    /// <summary>Sends <paramref name="body"/> as the call's JSON body.</summary>
    public GandiRequest WithBody(object body)
    {
        // A null body is refused; a call without a body simply never calls this, leaving Body
        // null.
        ArgumentNullException.ThrowIfNull(body);
        Body = body;
        return this;
    }

    /// <summary>
    /// Marks the call as aimed at the organization the credentials named, sending <c>sharing_id</c> with it.
    /// </summary>
    public GandiRequest ForOrganization()
    {
        // Only marks the call; the id itself is supplied later by whoever writes the address.
        WithSharingId = true;
        return this;
    }

    /// <summary>
    /// The whole address below the endpoint root: the segments joined with <c>/</c>, escaped one segment at
    /// a time, then the query - <c>sharing_id</c> last where the call carries it.
    /// </summary>
    /// <remarks>
    /// Names go in with <c>%20</c> rather than <c>+</c>, which means a literal plus in a name still reaches
    /// Gandi as one (<c>Uri.EscapeDataString</c> turns <c>+</c> into <c>%2B</c>).
    /// </remarks>
    public string RelativeAddress(string? sharingId)
    {
        var address = new System.Text.StringBuilder();

        // One segment at a time, so a slash inside a name stays escaped rather than reading as a boundary.
        address.AppendJoin('/', Segments.Select(Uri.EscapeDataString));

        // sharing_id goes out only when the call is marked for an organization and the credentials
        // named one; otherwise the token alone decides. Append builds a new sequence and leaves
        // _query untouched, so the same request can be addressed again with another id.
        var query = WithSharingId && sharingId is not null
            ? _query.Append(new KeyValuePair<string, string>("sharing_id", sharingId))
            : _query;

        // Example: segments "v5", "domain", "a b" with pair x=1 give "v5/domain/a%20b?x=1", and
        // "&sharing_id=" plus the id follows when the call carries one.
        var separator = '?';
        foreach (var (name, value) in query)
        {
            address.Append(separator)
                .Append(Uri.EscapeDataString(name))
                .Append('=')
                .Append(Uri.EscapeDataString(value));
            separator = '&';
        }

        return address.ToString();
    }
}
