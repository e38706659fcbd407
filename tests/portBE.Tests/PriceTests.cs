using System.Net.Http.Json;
using System.Text.Json;
using Xunit;

namespace portBE.Tests;

public class PriceTests
{
    [Fact]
    public async Task ProcessCsvDataCountsAFailedSaveOfTheLastTradingDayAsAnError()
    {
        // 2021-12-31 is the last trading day of 2021 (New Year's Day 2022, a Saturday, closes no Friday);
        // its save fails, as usp_InsertUpdatePrice runs on SQL Server only
        using var factory = new SqliteFactory();
        var client = factory.CreateClient();

        var response = await client.PostAsJsonAsync("/api/Price/ProcessCsvData",
            new { securityId = 1, symbol = "AAPL", csvData = new[] { new { date = "2021-12-31", close = 177.57m } } });
        var body = await response.Content.ReadFromJsonAsync<JsonElement>();
        // A failed save is counted under errorCount, never under processedCount.
        Assert.Equal(0, body.GetProperty("processedCount").GetInt32());
        Assert.Equal(1, body.GetProperty("errorCount").GetInt32());
    }
}
