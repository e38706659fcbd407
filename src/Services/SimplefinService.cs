/*
 * Talks to a bank-data bridge over HTTP in two steps. ExchangeSetupToken trades a setup token for
 * an access token using Basic auth. GetTransactions then sends that access token as a Bearer
 * token, reads the accounts and flattens each account's transactions into AccTrans rows. Each
 * method replaces the Authorization header on the injected HttpClient's defaults before its
 * request, and each logs and rethrows any failure.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using portBE.Models;

namespace portBE.Services
{
    public class SimplefinService
    {
        private readonly HttpClient _httpClient;
        private readonly ILogger<SimplefinService> _logger;
        /// <summary>
        /// Base address for the token exchange; the v1 constant is the same base plus /v1, used for
        /// account reads.
        /// </summary>
        private const string SIMPLEFIN_API_URL = "https://beta-bridge.simplefin.org";
        private const string SIMPLEFIN_API_V1 = "https://beta-bridge.simplefin.org/v1";

        public SimplefinService(HttpClient httpClient, ILogger<SimplefinService> logger)
        {
            _httpClient = httpClient;
            _logger = logger;
        }

        /// <summary>
        /// Exchanges a Setup Token for an access token
        /// GET https://beta-bridge.simplefin.org/access
        /// Returns the access token from the response
        /// </summary>
        public async Task<string> ExchangeSetupToken(string setupToken)
        {
            try
            {
                // Setup token is sent as Basic Auth with an empty password
                var authBytes = Convert.ToBase64String(Encoding.ASCII.GetBytes(setupToken + ":"));
                // The Basic credential is base64 of "token:", so a token "abc" is sent as the
                // encoding of "abc:". A header set on DefaultRequestHeaders applies to every later
                // request on this client instance until it is replaced.
                _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", authBytes);

                _logger.LogInformation($"Exchanging setup token at {SIMPLEFIN_API_URL}/access");

                var response = await _httpClient.GetAsync($"{SIMPLEFIN_API_URL}/access");

                var content = await response.Content.ReadAsStringAsync();
                _logger.LogInformation($"Response: Status={response.StatusCode}");

                // A non-2xx status throws HttpRequestException here, which the catch logs and
                // rethrows.
                response.EnsureSuccessStatusCode();

                // Response format: {"access_token":"..."}
                var json = JsonSerializer.Deserialize<JsonElement>(content);
                // GetProperty throws KeyNotFoundException when access_token is absent; a JSON null
                // value returns null and triggers the exception after ??.
                return json.GetProperty("access_token").GetString()
                    ?? throw new InvalidOperationException("Access token not found in response");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error exchanging setup token for access token");
                throw;
            }
        }

        /// <summary>
        /// Fetches account transactions from SimpleFIN Bridge
        /// GET https://beta-bridge.simplefin.org/v1/accounts
        /// Authorization: Bearer {access_token}
        /// </summary>
        public async Task<List<AccTrans>> GetTransactions(string accessToken)
        {
            try
            {
                // Use Bearer auth for the access token
                _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

                _logger.LogInformation($"Fetching accounts at {SIMPLEFIN_API_V1}/accounts");

                var response = await _httpClient.GetAsync($"{SIMPLEFIN_API_V1}/accounts");

                var responseContent = await response.Content.ReadAsStringAsync();
                _logger.LogInformation($"Response: Status={response.StatusCode}");

                response.EnsureSuccessStatusCode();

                // Parse accounts with transactions
                var accounts = JsonSerializer.Deserialize<JsonElement>(responseContent);

                var result = new List<AccTrans>();

                // EnumerateArray requires the root to be a JSON array; any other shape throws
                // InvalidOperationException, which is logged and rethrown.
                foreach (var account in accounts.EnumerateArray())
                {
                    // Every account must carry id and name; a missing one throws and aborts the
                    // whole fetch.
                    var accountNumber = account.GetProperty("id").GetString();
                    var accountName = account.GetProperty("name").GetString();

                    // Each account has a transactions array
                    if (account.TryGetProperty("transactions", out var txArray))
                    {
                        foreach (var tx in txArray.EnumerateArray())
                        {
                            // Each transaction becomes one row that repeats its account's id and
                            // name, with AccountId left null. posted must be a date string that
                            // GetDateTime accepts, and category and type are optional. ImportedAt
                            // is taken separately for each row.
                            result.Add(new AccTrans
                            {
                                AccountNumber = accountNumber,
                                AccountName = accountName,
                                AccountId = null,
                                PostedDate = tx.GetProperty("posted").GetDateTime(),
                                Amount = tx.GetProperty("amount").GetDecimal(),
                                Description = tx.GetProperty("description").GetString(),
                                Category = tx.TryGetProperty("category", out var cat) ? cat.GetString() : null,
                                Type = tx.TryGetProperty("type", out var typ) ? typ.GetString() : null,
                                ImportedAt = DateTime.UtcNow
                            });
                        }
                    }
                }

                // Accounts without a transactions array add nothing, so the list can be empty.
                return result;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error fetching transactions from SimpleFIN");
                throw;
            }
        }
    }
}
