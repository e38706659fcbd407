/*
 * Drives the TwelveData fetch through its start, status and stop endpoints with an API key
 * configured, checking that a call repeating the current state is refused with 400.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Xunit;

namespace portBE.Tests;

public class TwelveDataTests
{
    [Fact]
    public async Task StartStatusAndStopAnswerAsTheControllerSays()
    {
        // With a key the fetch runs until it is stopped (its database work waits on the unreachable server)
        using var factory = new PortBEFactory().WithWebHostBuilder(b => b.UseSetting("TwelveData:ApiKey", "test-key"));
        var client = factory.CreateClient();
        async Task<bool> Running() => (await client.GetFromJsonAsync<JsonElement>("/api/TwelveData/status")).GetProperty("isRunning").GetBoolean();

        Assert.False(await Running());
        // Stopping while nothing runs is a bad request.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync("/api/TwelveData/stop-fetch", null)).StatusCode);

        Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync("/api/TwelveData/start-fetch", new { positionOnly = true })).StatusCode);
        Assert.True(await Running());
        // A second start while one is running is refused, even with an empty body.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/api/TwelveData/start-fetch", new { })).StatusCode);

        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("/api/TwelveData/stop-fetch", null)).StatusCode);
        // A stop ends the run, so status reports it idle again.
        Assert.False(await Running());
    }
}
