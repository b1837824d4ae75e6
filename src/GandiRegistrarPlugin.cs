/*
 * Connects the host panel's registrar plug-in interfaces to Gandi by routing each host request to
 * one of six operation objects, all built in the constructor over a single API client. Each
 * request that needs the account first reads credentials from its connection into a fresh
 * GandiCall. Most requests then normalize the domain name, and a few also normalize nameservers.
 * When any of these checks fails, the method returns a refusal, NotFound or NotSupported without a
 * network call. Work that passes runs inside GuardAsync, which logs API and transport exceptions
 * under the operation's name and lets them propagate unchanged.
 */
using Hostpanel.Sdk.Base;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Http;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Registrar;
using Hostpanel.Sdk.Plugins.Results;
using Renrelia.Plugins.Gandi.Api;
using Renrelia.Plugins.Gandi.Domain;
using Renrelia.Plugins.Gandi.Operations;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Renrelia.Plugins.Gandi;

/// <summary>
/// Plug-in-hosted registrar provider for Gandi.net's domain API. One activation of the
/// <c>gandi</c> plug-in talks to the account named by the connection's credentials.
/// <para>
/// Orders, pricing, domain settings, LiveDNS records, email forwarding, and the connection
/// test are delegated to their operation classes; this type validates the credentials and
/// the domain name first and logs calls that did not complete.
/// </para>
/// </summary>
public sealed class GandiRegistrarPlugin
    : RegistrarProviderBase,
      IRegistrarWhoisPlugin,
      IRegistrarOperationsPlugin,
      IRegistrarPlugin,
      IRegistrarDnsManagementPlugin,
      IRegistrarEmailForwardingPlugin
{
    /// <summary>
    /// The plug-in id (Packages key, folder) on the wire.
    /// </summary>
    public const string PluginId = "gandi";

    /// <summary>
    /// Configuration key read on every GetTldPricingAsync call and parsed by GandiPricingTlds into
    /// the list of extensions to price, so a changed value is seen by the next call.
    /// </summary>
    private const string PricingTldsSetting = "pricingTlds";

    /// <summary>
    /// The six operation objects are created once over the same GandiApiClient, so they share its
    /// endpoint, options, transport and time source; credentials arrive per request in a GandiCall
    /// instead of being stored here.
    /// </summary>
    private readonly GandiOrders _orders;
    private readonly GandiPricing _pricing;
    private readonly GandiDomainSettings _settings;
    private readonly GandiLiveDns _dns;
    private readonly GandiEmailForwarding _forwarding;
    private readonly GandiConnectionTest _connectionTest;

    /// <summary>
    /// Creates the plug-in over the host's transport.
    /// </summary>
    /// <param name="configuration">The plug-in's settings.</param>
    /// <param name="logger">The plug-in's own logger.</param>
    /// <param name="transport">The host's transport.</param>
    public GandiRegistrarPlugin(
        IConfiguration configuration,
        ILogger<GandiRegistrarPlugin> logger,
        IPanelTransport transport)
        : this(
            configuration,
            logger,
            transport,
            new GandiEndpoint(),
            GandiClientOptions.Default,
            TimeProvider.System)
    {
    }

    /// <summary>
    /// Creates the plug-in with explicit endpoint, client options, and time source.
    /// </summary>
    /// <param name="configuration">The plug-in's settings.</param>
    /// <param name="logger">The plug-in's own logger.</param>
    /// <param name="transport">The host's transport.</param>
    /// <param name="endpoint">The Gandi endpoint.</param>
    /// <param name="options">The client tunables.</param>
    /// <param name="timeProvider">The time source.</param>
    internal GandiRegistrarPlugin(
        IConfiguration configuration,
        ILogger<GandiRegistrarPlugin> logger,
        IPanelTransport transport,
        GandiEndpoint endpoint,
        GandiClientOptions options,
        TimeProvider timeProvider)
        : base(PluginId, configuration, logger)
    {
        // transport and timeProvider are checked because they are used directly below; endpoint
        // and options go to GandiApiClient without a check in this constructor.
        ArgumentNullException.ThrowIfNull(transport);
        ArgumentNullException.ThrowIfNull(timeProvider);
        // One client serves every operation; the time source goes to PluginHttp, so the internal
        // constructor can run against a supplied clock instead of TimeProvider.System, which the
        // public constructor passes.
        var client = new GandiApiClient(transport, new PluginHttp(timeProvider), endpoint, options);
        _orders = new GandiOrders(client);
        _pricing = new GandiPricing(client);
        _settings = new GandiDomainSettings(client);
        _dns = new GandiLiveDns(client);
        _forwarding = new GandiEmailForwarding(client);
        _connectionTest = new GandiConnectionTest(client);
    }

    /// <inheritdoc />
    public Task<ValueResult<RegistrarAvailability, RegistrarRefusalReason>> CheckAvailabilityAsync(
        RegistrarAvailabilityContext context,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);
        // TryCall returns true only with a non-null call, so the null test only satisfies nullable
        // flow analysis; unreadable credentials are refused before any name check or network call.
        if (!TryCall(context.Connection, out GandiCall? c) || c is null)
        {
            return Task.FromResult(ValueResult<RegistrarAvailability, RegistrarRefusalReason>.Refused(RegistrarRefusalReason.CredentialsMissing));
        }

        // An unusable name is answered as a completed check with availability false and reason
        // InvalidName, not as a refusal, so the host sees an ordinary unavailable result.
        if (!GandiDomainName.TryNormalizeDomain(context.DomainName, out string? fqdn) || fqdn is null)
        {
            return Task.FromResult(ValueResult<RegistrarAvailability, RegistrarRefusalReason>.Done(new RegistrarAvailability(false)
            {
                Reason = RegistrarAvailabilityReason.InvalidName,
            }));
        }

        // The lambda captures c, fqdn and ct; GuardAsync invokes it once and logs Gandi API or
        // transport failures under this method's name before they propagate.
        return GuardAsync(
            nameof(CheckAvailabilityAsync),
            () => _orders.CheckAvailabilityAsync(c, fqdn, ct));
    }

    /// <inheritdoc />
    public Task<ValueResult<RegistrarOrder, RegistrarRefusalReason>> RegisterAsync(
        RegistrarRegisterContext context,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);
        if (!TryCall(context.Connection, out GandiCall? c) || c is null)
        {
            return Task.FromResult(ValueResult<RegistrarOrder, RegistrarRefusalReason>.Refused(RegistrarRefusalReason.CredentialsMissing));
        }

        // Unlike the availability check, a bad name here refuses with BadDomainName; checks run
        // credentials, then name, then nameservers, so a request failing several reports only the
        // first.
        if (!GandiDomainName.TryNormalizeDomain(context.DomainName, out string? fqdn) || fqdn is null)
        {
            return Task.FromResult(ValueResult<RegistrarOrder, RegistrarRefusalReason>.Refused(RegistrarRefusalReason.BadDomainName));
        }

        // A null or empty nameserver list passes and an empty list is handed to the order; only an
        // entry that fails host normalization refuses with BadNameserver.
        if (!TryNameservers(context.Nameservers, out IReadOnlyList<string> nameservers))
        {
            return Task.FromResult(ValueResult<RegistrarOrder, RegistrarRefusalReason>.Refused(RegistrarRefusalReason.BadNameserver));
        }

        return GuardAsync(
            nameof(RegisterAsync),
            () => _orders.RegisterAsync(c, fqdn, context, nameservers, ct));
    }

    /// <inheritdoc />
    public Task<ValueResult<RegistrarOrder, RegistrarRefusalReason>> TransferAsync(
        RegistrarTransferContext context,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);
        if (!TryCall(context.Connection, out GandiCall? c) || c is null)
        {
            return Task.FromResult(ValueResult<RegistrarOrder, RegistrarRefusalReason>.Refused(RegistrarRefusalReason.CredentialsMissing));
        }

        // An unnormalizable name refuses the transfer with TransferRefused, a different reason
        // from the BadDomainName used by registration.
        if (!GandiDomainName.TryNormalizeDomain(context.DomainName, out string? fqdn) || fqdn is null)
        {
            return Task.FromResult(ValueResult<RegistrarOrder, RegistrarRefusalReason>.Refused(RegistrarRefusalReason.TransferRefused));
        }

        return GuardAsync(
            nameof(TransferAsync),
            () => _orders.TransferAsync(c, fqdn, context, ct));
    }

    /// <inheritdoc />
    public Task<ValueResult<RegistrarOrder, RegistrarRefusalReason>> RenewAsync(
        RegistrarRenewContext context,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);
        // ForDomainValueAsync checks credentials and the stored domain's name, answering NotFound
        // for a name it cannot normalize, then runs the lambda with the call and normalized name
        // under GuardAsync.
        return ForDomainValueAsync(
            nameof(RenewAsync),
            context.Connection,
            context.Domain,
            (c, fqdn) => _orders.RenewAsync(c, fqdn, context, ct));
    }

    /// <inheritdoc />
    public Task<ValueResult<RegistrarOrder, RegistrarRefusalReason>> CheckDomainActiveAsync(
        RegistrarDomainContext context,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);
        // Goes through the same helper as renewal, so an unnormalizable stored name yields
        // NotFound rather than a refusal.
        return ForDomainValueAsync(
            nameof(CheckDomainActiveAsync),
            context.Connection,
            context.Domain,
            (c, fqdn) => _orders.CheckDomainActiveAsync(c, fqdn, ct));
    }

    /// <inheritdoc />
    public Task<OperationResult<RegistrarRefusalReason>> CancelTransferAsync(
        RegistrarDomainContext context,
        CancellationToken ct)
    {
        // An in-flight transfer cannot be withdrawn through this plug-in.
        ArgumentNullException.ThrowIfNull(context);
        // The context is still null-checked, so a null argument throws here just as in the
        // supported methods instead of returning NotSupported.
        return Task.FromResult(OperationResult<RegistrarRefusalReason>.NotSupported());
    }

    /// <inheritdoc />
    public Task<OperationResult<RegistrarRefusalReason>> InitiateOutgoingTransferAsync(
        RegistrarDomainContext context,
        CancellationToken ct)
    {
        // Initiating an outgoing transfer clears the registrar transfer lock so the
        // account holder can move the domain on.
        ArgumentNullException.ThrowIfNull(context);
        // This is the same Gandi call as SetRegistrarLockAsync with Enabled false; nothing else is
        // sent for an outgoing transfer.
        return ForDomainActionAsync(
            nameof(InitiateOutgoingTransferAsync),
            context.Connection,
            context.Domain,
            (c, fqdn) => _settings.SetRegistrarLockAsync(c, fqdn, locked: false, ct));
    }

    /// <inheritdoc />
    public Task<ValueResult<RegistrarEppCode, RegistrarRefusalReason>> GetEppCodeAsync(
        RegistrarDomainContext context,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);
        // The EPP code is read through the domain settings operations, not the order operations.
        return ForDomainValueAsync(
            nameof(GetEppCodeAsync),
            context.Connection,
            context.Domain,
            (c, fqdn) => _settings.GetEppCodeAsync(c, fqdn, ct));
    }

    /// <inheritdoc />
    public Task<OperationResult<RegistrarRefusalReason>> SetNameserversAsync(
        RegistrarNameserversContext context,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);
        // Nameservers are validated before credentials here, the reverse of RegisterAsync, so a
        // request with both a bad nameserver and missing credentials refuses with BadNameserver.
        if (!TryNameservers(context.Nameservers, out IReadOnlyList<string> nameservers))
        {
            return Task.FromResult(OperationResult<RegistrarRefusalReason>.Refused(RegistrarRefusalReason.BadNameserver));
        }

        return ForDomainActionAsync(
            nameof(SetNameserversAsync),
            context.Connection,
            context.Domain,
            (c, fqdn) => _settings.SetNameserversAsync(c, fqdn, nameservers, ct));
    }

    /// <inheritdoc />
    public Task<OperationResult<RegistrarRefusalReason>> SetAutoRenewAsync(
        RegistrarFlagContext context,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);
        // context.Enabled is passed through unchanged: true turns auto-renew on, false turns it
        // off.
        return ForDomainActionAsync(
            nameof(SetAutoRenewAsync),
            context.Connection,
            context.Domain,
            (c, fqdn) => _settings.SetAutoRenewAsync(c, fqdn, context.Enabled, ct));
    }

    /// <inheritdoc />
    public Task<OperationResult<RegistrarRefusalReason>> SetWhoisPrivacyAsync(
        RegistrarFlagContext context,
        CancellationToken ct)
    {
        // WHOIS privacy is not offered as a domain-level switch the host can toggle.
        ArgumentNullException.ThrowIfNull(context);
        return Task.FromResult(OperationResult<RegistrarRefusalReason>.NotSupported());
    }

    /// <inheritdoc />
    public Task<OperationResult<RegistrarRefusalReason>> SetRegistrarLockAsync(
        RegistrarFlagContext context,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);
        // Enabled true locks the domain and false unlocks it, the latter matching what
        // InitiateOutgoingTransferAsync sends.
        return ForDomainActionAsync(
            nameof(SetRegistrarLockAsync),
            context.Connection,
            context.Domain,
            (c, fqdn) => _settings.SetRegistrarLockAsync(c, fqdn, context.Enabled, ct));
    }

    /// <inheritdoc />
    public Task<ValueResult<RegistrarContact, RegistrarRefusalReason>> GetContactAsync(
        RegistrarDomainContext context,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);
        // A failed contact lookup reaches the host through the value result or, for API and
        // transport exceptions, after GuardAsync logs them.
        return ForDomainValueAsync(
            nameof(GetContactAsync),
            context.Connection,
            context.Domain,
            (c, fqdn) => _settings.GetContactAsync(c, fqdn, ct));
    }

    /// <inheritdoc />
    public Task<OperationResult<RegistrarRefusalReason>> SetContactAsync(
        RegistrarContactContext context,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);
        return ForDomainActionAsync(
            nameof(SetContactAsync),
            context.Connection,
            context.Domain,
            (c, fqdn) => _settings.SetContactAsync(c, fqdn, context, ct));
    }

    /// <inheritdoc />
    public Task<ValueResult<IReadOnlyList<RegistrarDnsRecord>, RegistrarRefusalReason>> GetDnsRecordsAsync(
        RegistrarDomainContext context,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);
        // The record list comes from the LiveDNS operations; an unnormalizable stored name returns
        // NotFound before any DNS request.
        return ForDomainValueAsync(
            nameof(GetDnsRecordsAsync),
            context.Connection,
            context.Domain,
            (c, fqdn) => _dns.GetRecordsAsync(c, fqdn, ct));
    }

    /// <inheritdoc />
    public Task<OperationResult<RegistrarRefusalReason>> AddDnsRecordAsync(
        RegistrarDnsRecordContext context,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);
        return ForDomainActionAsync(
            nameof(AddDnsRecordAsync),
            context.Connection,
            context.Domain,
            (c, fqdn) => _dns.AddAsync(c, fqdn, context.Record, ct));
    }

    /// <inheritdoc />
    public Task<OperationResult<RegistrarRefusalReason>> UpdateDnsRecordAsync(
        RegistrarDnsRecordUpdateContext context,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);
        // Both the record as it stands and its replacement are handed to GandiLiveDns, which
        // performs the Gandi side of the update.
        return ForDomainActionAsync(
            nameof(UpdateDnsRecordAsync),
            context.Connection,
            context.Domain,
            (c, fqdn) => _dns.UpdateAsync(c, fqdn, context.Current, context.Updated, ct));
    }

    /// <inheritdoc />
    public Task<OperationResult<RegistrarRefusalReason>> DeleteDnsRecordAsync(
        RegistrarDnsRecordRemovalContext context,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);
        // Removal passes the whole record from the context, not a separate identifier.
        return ForDomainActionAsync(
            nameof(DeleteDnsRecordAsync),
            context.Connection,
            context.Domain,
            (c, fqdn) => _dns.DeleteAsync(c, fqdn, context.Record, ct));
    }

    /// <inheritdoc />
    public Task<ValueResult<IReadOnlyList<RegistrarTldPricing>, RegistrarRefusalReason>> GetTldPricingAsync(
        RegistrarPricingContext context,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);
        // Credentials are checked before configuration, so a malformed pricing list is reported
        // only for connections whose credentials can be read.
        if (!TryCall(context.Connection, out GandiCall? c) || c is null)
        {
            return Task.FromResult(ValueResult<IReadOnlyList<RegistrarTldPricing>, RegistrarRefusalReason>.Refused(RegistrarRefusalReason.CredentialsMissing));
        }

        // A value GandiPricingTlds cannot parse refuses with PricingFailed, while one that parses
        // to no extensions returns NotSupported below; only a non-empty list reaches the API.
        if (!GandiPricingTlds.TryParse(GetConfig(PricingTldsSetting), out IReadOnlyList<string> tlds))
        {
            return Task.FromResult(ValueResult<IReadOnlyList<RegistrarTldPricing>, RegistrarRefusalReason>.Refused(RegistrarRefusalReason.PricingFailed));
        }

        if (tlds.Count == 0)
        {
            return Task.FromResult(ValueResult<IReadOnlyList<RegistrarTldPricing>, RegistrarRefusalReason>.NotSupported());
        }

        return GuardAsync(
            nameof(GetTldPricingAsync),
            () => _pricing.GetAsync(c, tlds, ct));
    }

    /// <inheritdoc />
    public async Task<PanelConnectionTestResult> TestConnectionAsync(
        RegistrarTestConnectionContext context,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);
        // Unreadable credentials are reported as AuthenticationFailed without contacting Gandi.
        if (!TryCall(context.Connection, out GandiCall? c) || c is null)
        {
            return PanelConnectionTestResult.Failed(PanelConnectionOutcome.AuthenticationFailed);
        }

        // The test is not wrapped in GuardAsync, so an exception from RunAsync reaches the caller
        // without the "did not complete" warning; failures RunAsync reports as an outcome are
        // logged below.
        PanelConnectionTestResult result = await _connectionTest.RunAsync(c, ct);
        // Any outcome other than Connected logs one warning with that outcome; the result is
        // returned unchanged either way.
        if (result.Outcome is not PanelConnectionOutcome.Connected)
        {
            Logger.LogWarning("Gandi connection test failed: {Outcome}", result.Outcome);
        }

        return result;
    }

    /// <inheritdoc />
    public Task<ValueResult<RegistrarWhois, RegistrarRefusalReason>> GetWhoisAsync(
        RegistrarWhoisContext context,
        CancellationToken ct)
    {
        // A name that cannot be normalized classifies as NotFound.
        ArgumentNullException.ThrowIfNull(context);
        if (!TryCall(context.Connection, out GandiCall? c) || c is null)
        {
            return Task.FromResult(ValueResult<RegistrarWhois, RegistrarRefusalReason>.Refused(RegistrarRefusalReason.CredentialsMissing));
        }

        // An unnormalizable name is NotFound, not a refusal.
        if (!GandiDomainName.TryNormalizeDomain(context.DomainName, out string? fqdn) || fqdn is null)
        {
            return Task.FromResult(ValueResult<RegistrarWhois, RegistrarRefusalReason>.NotFound());
        }

        // Lookups for a normalized name run through the domain settings operations under
        // GuardAsync like the other Gandi calls.
        return GuardAsync(
            nameof(GetWhoisAsync),
            () => _settings.GetWhoisAsync(c, fqdn, ct));
    }

    /// <inheritdoc />
    public Task<OperationResult<RegistrarRefusalReason>> SetDnsManagementAsync(
        RegistrarFlagContext context,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);
        // The DNS management switch is handled by GandiLiveDns, unlike the email forwarding
        // switch, which is NotSupported.
        return ForDomainActionAsync(
            nameof(SetDnsManagementAsync),
            context.Connection,
            context.Domain,
            (c, fqdn) => _dns.SetManagementAsync(c, fqdn, context.Enabled, ct));
    }

    /// <inheritdoc />
    public Task<OperationResult<RegistrarRefusalReason>> SetEmailForwardingAsync(
        RegistrarFlagContext context,
        CancellationToken ct)
    {
        // Forwarding is managed per rule, not as a domain switch.
        ArgumentNullException.ThrowIfNull(context);
        return Task.FromResult(OperationResult<RegistrarRefusalReason>.NotSupported());
    }

    /// <inheritdoc />
    public Task<OperationResult<RegistrarRefusalReason>> AddEmailForwardingRuleAsync(
        RegistrarEmailForwardingRuleContext context,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);
        // Adding, updating and deleting forwarding rules all use ForDomainActionAsync, so they
        // share its credential and domain-name checks and NotFound outcome.
        return ForDomainActionAsync(
            nameof(AddEmailForwardingRuleAsync),
            context.Connection,
            context.Domain,
            (c, fqdn) => _forwarding.AddAsync(c, fqdn, context.Rule, ct));
    }

    /// <inheritdoc />
    public Task<OperationResult<RegistrarRefusalReason>> UpdateEmailForwardingRuleAsync(
        RegistrarEmailForwardingRuleContext context,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);
        return ForDomainActionAsync(
            nameof(UpdateEmailForwardingRuleAsync),
            context.Connection,
            context.Domain,
            (c, fqdn) => _forwarding.UpdateAsync(c, fqdn, context.Rule, ct));
    }

    /// <inheritdoc />
    public Task<OperationResult<RegistrarRefusalReason>> DeleteEmailForwardingRuleAsync(
        RegistrarEmailForwardingRemovalContext context,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);
        // Deletion identifies the forwarding rule by context.Source rather than by a full rule.
        return ForDomainActionAsync(
            nameof(DeleteEmailForwardingRuleAsync),
            context.Connection,
            context.Domain,
            (c, fqdn) => _forwarding.DeleteAsync(c, fqdn, context.Source, ct));
    }

    /// <summary>
    /// Builds a new GandiCall per request from the connection and the credentials GandiCredentials
    /// reads from it, or returns false with a null call when they cannot be read. A null connection
    /// throws ArgumentNullException, so every entry point rejects a context lacking a connection by
    /// throwing.
    /// </summary>
    private static bool TryCall(RegistrarConnection connection, out GandiCall? call)
    {
        ArgumentNullException.ThrowIfNull(connection);
        call = GandiCredentials.TryRead(connection, out GandiCredentials? credentials) && credentials is not null
            ? new GandiCall(connection, credentials)
            : null;
        return call is not null;
    }

    /// <summary>
    /// Normalizes each entry with TryNormalizeHost and drops repeats, keeping first-seen order.
    /// Example: ["a", "b", "a"], each normalizing to itself, gives ["a", "b"]; ["a", "bad"] returns
    /// false at "bad". A null list counts as empty and returns true with an empty list.
    /// </summary>
    private static bool TryNameservers(IReadOnlyList<string> values, out IReadOnlyList<string> nameservers)
    {
        var hosts = new List<string>();
        // The out list is assigned before the loop so it is set on every return, including the
        // early false; callers use it only when the method returns true.
        nameservers = hosts;
        foreach (string value in values ?? Array.Empty<string>())
        {
            if (!GandiDomainName.TryNormalizeHost(value, out string? host) || host is null)
            {
                return false;
            }

            // Duplicates are found by ordinal comparison of the normalized values, so two inputs
            // count as the same only when normalization makes them identical.
            if (!hosts.Contains(host, StringComparer.Ordinal))
            {
                hosts.Add(host);
            }
        }

        return true;
    }

    /// <summary>
    /// Shared path for OperationResult calls on an existing domain. A null domain throws,
    /// unreadable credentials refuse with CredentialsMissing, and a name TryNormalizeDomain rejects
    /// returns NotFound. Otherwise run receives the call and normalized name inside GuardAsync.
    /// </summary>
    private Task<OperationResult<RegistrarRefusalReason>> ForDomainActionAsync(
        string operation,
        RegistrarConnection connection,
        RegistrarDomain domain,
        Func<GandiCall, string, Task<OperationResult<RegistrarRefusalReason>>> run)
    {
        ArgumentNullException.ThrowIfNull(domain);
        if (!TryCall(connection, out GandiCall? c) || c is null)
        {
            return Task.FromResult(OperationResult<RegistrarRefusalReason>.Refused(RegistrarRefusalReason.CredentialsMissing));
        }

        if (!GandiDomainName.TryNormalizeDomain(domain.Name, out string? fqdn) || fqdn is null)
        {
            return Task.FromResult(OperationResult<RegistrarRefusalReason>.NotFound());
        }

        return GuardAsync(operation, () => run(c, fqdn));
    }

    /// <summary>
    /// Same checks and outcomes as ForDomainActionAsync for calls that return a value; the class
    /// constraint limits T to reference results such as RegistrarOrder or read-only lists.
    /// </summary>
    private Task<ValueResult<T, RegistrarRefusalReason>> ForDomainValueAsync<T>(
        string operation,
        RegistrarConnection connection,
        RegistrarDomain domain,
        Func<GandiCall, string, Task<ValueResult<T, RegistrarRefusalReason>>> run)
        where T : class
    {
        ArgumentNullException.ThrowIfNull(domain);
        if (!TryCall(connection, out GandiCall? c) || c is null)
        {
            return Task.FromResult(ValueResult<T, RegistrarRefusalReason>.Refused(RegistrarRefusalReason.CredentialsMissing));
        }

        if (!GandiDomainName.TryNormalizeDomain(domain.Name, out string? fqdn) || fqdn is null)
        {
            return Task.FromResult(ValueResult<T, RegistrarRefusalReason>.NotFound());
        }

        return GuardAsync(operation, () => run(c, fqdn));
    }

    /// <summary>
    /// Awaiting run routes both a synchronous throw from the lambda and a faulted task through the
    /// filters below; exceptions of any other type pass through without a log entry.
    /// </summary>
    private async Task<T> GuardAsync<T>(string operation, Func<Task<T>> run)
    {
        // Each filter calls LogUnknown, which returns false, so the catch body is not entered and
        // the exception keeps propagating to the caller with its original stack; the filter runs
        // before the stack unwinds.
        try
        {
            return await run();
        }
        catch (GandiApiException ex) when (LogUnknown(operation, ex.StatusCode, null))
        {
            throw;
        }
        catch (PluginHttpException ex) when (LogUnknown(operation, null, ex.Fault))
        {
            throw;
        }
    }

    /// <summary>
    /// Logs the operation with either the HTTP status from a GandiApiException or the fault from a
    /// PluginHttpException, the other left null; returning false is what keeps the exception
    /// filters from catching.
    /// </summary>
    private bool LogUnknown(string operation, int? statusCode, PluginHttpFault? fault = null)
    {
        Logger.LogWarning(
            "Gandi {Operation} did not complete (status {StatusCode}, fault {Fault}); the host retries",
            operation,
            statusCode,
            fault);
        return false;
    }
}
