/*
 * Runs the host through PortBEFactory with no reachable database and checks that the status
 * endpoint still answers OK, while reinitialization reports its failure as a 500 with a fixed
 * message.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;

namespace portBE.Tests;

public class StartTests
{
    [Fact]
    public async Task StatusAnswersWithoutDatabase()
    {
        using var factory = new PortBEFactory();
        var response = await factory.CreateClient().GetAsync("/api/Database/status");

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var body = await response.Content.ReadFromJsonAsync<JsonElement>();
        Assert.True(body.GetProperty("backendRunning").GetBoolean());
        Assert.False(body.GetProperty("canConnectToDatabase").GetBoolean());
    }

    [Fact]
    public async Task ReinitializeReportsTheFailedInitialization()
    {
        using var factory = new PortBEFactory();
        var response = await factory.CreateClient().PostAsync("/api/Database/reinitialize", null);

        // A failed initialization surfaces as an error status, not as a 200 carrying an error
        // flag.
        Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
        var body = await response.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("Database initialization completed with errors. Check logs.", body.GetProperty("message").GetString());
    }
}
