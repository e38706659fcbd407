/*
 * Points YAHOO_QUOTES_FILE at a temporary CSV before the host is built, then checks that
 * GetYahooInfo returns LongName as name and RegularMarketPrice as price for a listed symbol, and
 * 404 for a symbol missing from the file.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;

namespace portBE.Tests;

public class YahooTests
{
    [Fact]
    public async Task GetYahooInfoAnswersFromQuotesFile()
    {
        var file = Path.GetTempFileName();
        File.WriteAllText(file, "Symbol,RegularMarketPrice,LongName\nAAPL,189.25,Apple Inc.\n");
        Environment.SetEnvironmentVariable("YAHOO_QUOTES_FILE", file);
        using var factory = new PortBEFactory();
        var client = factory.CreateClient();

        var body = await client.GetFromJsonAsync<JsonElement>("/api/Security/GetYahooInfo/AAPL");
        Assert.Equal("Apple Inc.", body.GetProperty("name").GetString());
        Assert.Equal(189.25m, body.GetProperty("price").GetDecimal());

        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/api/Security/GetYahooInfo/MSFT")).StatusCode);
    }
}
