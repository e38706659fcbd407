/*
 * Checks that the sector-allocation report refuses a tax category outside the three accepted
 * values with a 400 whose body names them.
 */
using System.Net;
using Xunit;

namespace portBE.Tests;

public class ReportTests
{
    [Fact]
    public async Task SectorAllocationRefusesAnUnknownTaxCategory()
    {
        using var factory = new PortBEFactory();
        var response = await factory.CreateClient().GetAsync("/api/Report/portfolio-sector-allocation/1/tax-category/offshore");

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Contains("taxable, tax-deferred, tax-paid", await response.Content.ReadAsStringAsync());
    }
}
