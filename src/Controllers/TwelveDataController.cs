/*
 * Exposes HTTP endpoints under api/TwelveData that start, stop and report price fetching, passing
 * each call on to an injected TwelveDataService. Start and stop await a (success, message) tuple
 * from the service and turn it into a 200 or 400 response, with the message in a JSON body. Any
 * exception thrown along the way is logged and returned as a 500 whose body carries the exception
 * text. The status endpoint only reads the service's IsRunning flag, so it runs synchronously. The
 * controller holds no state beyond the injected service and logger.
 */
using Microsoft.AspNetCore.Mvc;
using portBE.Services;

namespace portBE.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class TwelveDataController : ControllerBase
    {
        private readonly TwelveDataService _twelveDataService;
        private readonly ILogger<TwelveDataController> _logger;

        public TwelveDataController(TwelveDataService twelveDataService, ILogger<TwelveDataController> logger)
        {
            _twelveDataService = twelveDataService;
            _logger = logger;
        }

        // Endpoint to start fetching prices
        [HttpPost("start-fetch")]
        public async Task<IActionResult> StartFetchingPrices([FromBody] StartFetchRequest? request)
        {
            try
            {
                // The body is optional, so a missing or null body, or one without PositionOnly,
                // starts fetching with positionOnly set to false.
                bool positionOnly = request?.PositionOnly ?? false;
                _logger.LogInformation($"Request to start TwelveData price fetching (positionOnly: {positionOnly})");
                var (success, message) = await _twelveDataService.StartFetchingPrices(positionOnly);
                
                if (success)
                {
                    return Ok(new { message });
                }
                else
                {
                    // A 400 comes from the service reporting failure rather than from an
                    // exception, and the message wording is whatever the service returned.
                    return BadRequest(new { message });
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error starting TwelveData price fetching");
                return StatusCode(500, new { message = $"Error: {ex.Message}" });
            }
        }

        // Endpoint to stop fetching prices
        [HttpPost("stop-fetch")]
        public async Task<IActionResult> StopFetchingPrices()
        {
            try
            {
                _logger.LogInformation("Request to stop TwelveData price fetching");
                var (success, message) = await _twelveDataService.StopFetchingPrices();
                
                if (success)
                {
                    return Ok(new { message });
                }
                else
                {
                    return BadRequest(new { message });
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error stopping TwelveData price fetching");
                return StatusCode(500, new { message = $"Error: {ex.Message}" });
            }
        }

        // Endpoint to check fetch status
        [HttpGet("status")]
        public IActionResult GetStatus()
        {
            try
            {
                bool isRunning = _twelveDataService.IsRunning;
                string message = isRunning ? "Price fetching is running" : "Price fetching is not running";
                
                // Both the boolean and a readable message are returned, so a client can use either
                // one.
                return Ok(new { isRunning, message });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting TwelveData price fetching status");
                return StatusCode(500, new { message = $"Error: {ex.Message}" });
            }
        }
    }

    // Request model for starting price fetch
    public class StartFetchRequest
    {
        /// <summary>
        /// Defaults to false, which matches the controller's fallback when no request body is sent.
        /// </summary>
        public bool PositionOnly { get; set; } = false;
    }
}
