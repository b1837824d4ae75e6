using System.Net;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Registrar;

namespace Renrelia.Plugins.Gandi.Tests;

public class OrderJobTests
{
    [Fact]
    public async Task CheckAvailability_reads_the_products_entry_for_the_name()
    {
        var gandi = new GandiFake().On("GET", "/v5/domain/check", HttpStatusCode.OK,
            """{"currency":"EUR","products":[{"name":"example.com","process":"create","status":"available","prices":[]}]}""");

        var result = await gandi.Plugin().CheckAvailabilityAsync(new RegistrarAvailabilityContext(GandiFake.Connection, "Example.COM."), default);

        Assert.Equal(PanelOperationOutcome.Done, result.Outcome);
        Assert.True(result.Value!.Available);
        Assert.Equal("?name=example.com", gandi.Single("GET", "/v5/domain/check").Query);
    }
}
