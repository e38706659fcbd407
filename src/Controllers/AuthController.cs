/*
 * Handles account registration, cookie sign-in and reading or updating a user's own record, all
 * against AuthDbContext. Registration derives a PBKDF2 hash from the password and a fresh random
 * salt, then passes both to a stored procedure. Login reads the hash and salt back through another
 * procedure's output parameters and recomputes the hash with the same constants. On a match it
 * issues a cookie whose NameIdentifier claim holds the user id. Every other endpoint compares that
 * claim with the id it is asked about, so a caller must log in before using them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Threading.Tasks;
using System.Security.Claims;
using System.Security.Cryptography;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using portBE.Models;
using portBE.Data;

namespace portBE.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class AuthController : ControllerBase
    {
        private readonly AuthDbContext _context;
        private readonly ILogger<AuthController> _logger;
        /// <summary>
        /// RegisterUser and VerifyPassword share ITERATIONS and HASH_SIZE, and login recomputes
        /// hashes with the current values, so changing either makes every stored hash fail to
        /// verify. HASH_SIZE is the derived key length in bytes, separate from the 32-byte salt.
        /// </summary>
        private const int ITERATIONS = 10000;
        private const int HASH_SIZE = 32;

        public AuthController(AuthDbContext context, ILogger<AuthController> logger)
        {
            _context = context;
            _logger = logger;
        }

        /// <summary>
        /// Validates the body and requires the caller's NameIdentifier claim to equal UserInfoId as
        /// a string, e.g. claim "7" for UserInfoId 7. It then loads that user and passes its
        /// DBConnection, or an empty string when that is null, to
        /// ApplicationDbContext.SetClientConnection under the given ClientId.
        /// </summary>
        [HttpPost("setClientUser")]
        public async Task<ActionResult> SetClientUser([FromBody] SetClientUserModel model)
        {
            try
            {
                _logger.LogInformation($"Setting client user connection for clientId: {model.ClientId}, userInfoId: {model.UserInfoId}");

                if (!ModelState.IsValid)
                {
                    _logger.LogWarning("Invalid model state for setClientUser");
                    return BadRequest(ModelState);
                }

                // Only the signed-in user may bind a client to their own database
                if (User.FindFirstValue(ClaimTypes.NameIdentifier) != model.UserInfoId.ToString())
                {
                    return Unauthorized();
                }

                // FindAsync looks the row up by primary key and yields null when no row exists,
                // which becomes the 404 below.
                var userInfo = await _context.UserInfos.FindAsync(model.UserInfoId);
                if (userInfo == null)
                {
                    _logger.LogWarning($"User not found for userInfoId: {model.UserInfoId}");
                    return NotFound("User not found");
                }

                // Set the static connection string for this clientId
                ApplicationDbContext.SetClientConnection(model.ClientId, userInfo.DBConnection ?? string.Empty);
                _logger.LogInformation($"Successfully set client connection for clientId: {model.ClientId}");

                return Ok();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error setting client user connection");
                // Only a generic message goes to the caller; the exception details are written to
                // the log.
                return StatusCode(500, "An unexpected error occurred");
            }
        }

        /// <summary>
        /// Generates a per-user salt, derives the password hash, and calls the RegisterUser stored
        /// procedure with the hash, salt and profile fields. A duplicate user is reported as 400
        /// and any other failure as 500.
        /// </summary>
        [HttpPost("registerUser")]
        public async Task<ActionResult> RegisterUser([FromBody] RegisterUser model)
        {
            try
            {
                _logger.LogInformation($"Registration attempt started for user: {model.Description}");

                if (!ModelState.IsValid)
                {
                    _logger.LogWarning($"Invalid model state for registration attempt: {model.Description}");
                    return BadRequest(ModelState);
                }

                // Generate password salt and hash
                byte[] salt = new byte[32];
                // A new 32-byte salt from the cryptographic generator is made for each
                // registration, so two users with the same password get different stored hashes.
                using (var rng = RandomNumberGenerator.Create())
                {
                    rng.GetBytes(salt);
                }

                // PBKDF2 over the UTF-8 password bytes with SHA-512 and 10000 iterations, cut to
                // 32 bytes. VerifyPassword must pass identical arguments or correct passwords will
                // not match.
                byte[] passwordHash = Rfc2898DeriveBytes.Pbkdf2(
                    Encoding.UTF8.GetBytes(model.Password),
                    salt,
                    ITERATIONS,
                    HashAlgorithmName.SHA512,
                    HASH_SIZE);

                _logger.LogInformation($"Generated hash size: {passwordHash.Length} bytes");
                _logger.LogInformation($"Generated salt size: {salt.Length} bytes");

                // Sizes follow the RegisterUser model limits: Description 30, PassPhrase 80, eMail
                // 40, SimplefinToken 500. A size of -1 means varbinary(max). A null SimplefinToken
                // is sent as DBNull so the procedure receives SQL NULL.
                var parameters = new[]
                {
            new SqlParameter("@Description", SqlDbType.NVarChar, 30) { Value = model.Description },
            new SqlParameter("@PasswordHash", SqlDbType.VarBinary, -1) { Value = passwordHash },
            new SqlParameter("@PasswordSalt", SqlDbType.VarBinary, -1) { Value = salt },
            new SqlParameter("@PassPhrase", SqlDbType.NVarChar, 80) { Value = model.PassPhrase },
            new SqlParameter("@eMail", SqlDbType.NVarChar, 40) { Value = model.Email },
            new SqlParameter("@SimplefinToken", SqlDbType.NVarChar, 500) { Value = model.SimplefinToken ?? (object)DBNull.Value }
        };

                _logger.LogInformation($"SQL Parameters - Description: {model.Description}, " +
                    $"Email: {model.Email}");

                _logger.LogInformation($"Executing stored procedure for user registration: {model.Description}");

                // The procedure binds these by position, so the names in the EXEC text must stay
                // in the procedure's parameter order. Values travel as parameters and are never
                // spliced into the SQL text.
                await _context.Database.ExecuteSqlRawAsync(
                    "EXEC RegisterUser @Description, @PasswordHash, @PasswordSalt, @PassPhrase, @eMail, @SimplefinToken",
                    parameters);

                _logger.LogInformation($"User registration successful for: {model.Description}");
                return Ok("Registration successful");
            }
            catch (SqlException sqlEx)
            {
                // A duplicate is recognised only by this text in the SQL error message. If the
                // procedure raises a different message, a duplicate registration falls through to
                // the 500 response.
                if (sqlEx.Message.Contains("User already exists"))
                {
                    _logger.LogWarning($"Attempted to register existing user: {model.Description}");
                    return BadRequest("User already exists");
                }

                _logger.LogError(sqlEx, $"SQL error occurred during registration for user: {model.Description}. " +
                    $"Error Number: {sqlEx.Number}, State: {sqlEx.State}, Message: {sqlEx.Message}");
                return StatusCode(500, "A database error occurred. Please try again later.");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Unexpected error occurred during registration for user: {model.Description}. " +
                    $"Exception type: {ex.GetType().Name}, Message: {ex.Message}");
                return StatusCode(500, "An unexpected error occurred. Please try again later.");
            }
        }

        /// <summary>
        /// Calls CheckUser to fetch the user's id, stored hash and salt, recomputes the hash from
        /// the supplied password, and on a match signs the caller in with a cookie. Any failure
        /// returns 401 with IsAuthenticated false.
        /// </summary>
        [HttpPost("login")]
        public async Task<ActionResult<LoginResponse>> Login([FromBody] LoginModel model)
        {
            try
            {
                _logger.LogInformation($"Login attempt started for user: {model.Description}");

                if (!ModelState.IsValid)
                {
                    _logger.LogWarning($"Invalid model state for login attempt: {model.Description}");
                    return BadRequest(ModelState);
                }

                // The four OUTPUT parameters are filled in by the procedure and read after
                // execution by their position in this array.
                var parameters = new[]
                {
            new SqlParameter("@Description", SqlDbType.NVarChar, 60) { Value = model.Description },
            new SqlParameter("@isAuth", SqlDbType.Bit) { Direction = ParameterDirection.Output },
            new SqlParameter("@userInfoId", SqlDbType.Int) { Direction = ParameterDirection.Output },
            new SqlParameter("@passwordHash", SqlDbType.VarBinary, -1) { Direction = ParameterDirection.Output },
            new SqlParameter("@passwordSalt", SqlDbType.VarBinary, -1) { Direction = ParameterDirection.Output }
        };

                await _context.Database.ExecuteSqlRawAsync(
                    "EXEC CheckUser @Description, @isAuth OUTPUT, @userInfoId OUTPUT, @passwordHash OUTPUT, @passwordSalt OUTPUT",
                    parameters);

                // Indexes 1 to 4 follow the array order above, so reordering the parameters
                // requires changing these reads too.
                var isAuth = (bool)parameters[1].Value;
                var userInfoId = (int)parameters[2].Value;
                var passwordHash = parameters[3].Value as byte[];
                var passwordSalt = parameters[4].Value as byte[];

                // An unknown user and, below, a wrong password both produce the same 401 body, so
                // the response alone does not show which check failed.
                if (!isAuth || passwordHash == null || passwordSalt == null)
                {
                    _logger.LogWarning($"User not found or missing password data: {model.Description}");
                    return Unauthorized(new LoginResponse { IsAuthenticated = false });
                }

                bool isPasswordValid = VerifyPassword(model.Password, passwordHash, passwordSalt);

                if (!isPasswordValid)
                {
                    _logger.LogWarning($"Invalid password for user: {model.Description}");
                    return Unauthorized(new LoginResponse { IsAuthenticated = false });
                }

                _logger.LogInformation($"Login successful for user: {model.Description}");
                // Without a scheme argument SignInAsync uses the application's default sign-in
                // scheme. The single NameIdentifier claim issued here is what SetClientUser,
                // GetUserInfo, GetAllUserInfo and UpdateUserInfo compare against.
                await HttpContext.SignInAsync(new ClaimsPrincipal(new ClaimsIdentity(
                    new[] { new Claim(ClaimTypes.NameIdentifier, userInfoId.ToString()) }, CookieAuthenticationDefaults.AuthenticationScheme)));
                return Ok(new LoginResponse { IsAuthenticated = true, UserInfoId = userInfoId });
            }
            catch (SqlException sqlEx)
            {
                _logger.LogError(sqlEx, $"SQL error occurred during login for user: {model.Description}");
                return StatusCode(500, "A database error occurred. Please try again later.");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Unexpected error occurred during login for user: {model.Description}");
                return StatusCode(500, "An unexpected error occurred. Please try again later.");
            }
        }

        /// <summary>
        /// Re-derives a hash from the candidate password and the stored salt with the registration
        /// parameters, then compares byte by byte. SequenceEqual also returns false when the
        /// lengths differ, e.g. a 64-byte stored hash against the 32-byte computed one.
        /// </summary>
        private bool VerifyPassword(string password, byte[] storedHash, byte[] storedSalt)
        {
            byte[] computedHash = Rfc2898DeriveBytes.Pbkdf2(
                Encoding.UTF8.GetBytes(password),
                storedSalt,
                ITERATIONS,
                HashAlgorithmName.SHA512,
                HASH_SIZE);

            return computedHash.SequenceEqual(storedHash);
        }

        /// <summary>
        /// Returns the record only when the route id equals the caller's NameIdentifier claim. A
        /// caller without that claim gets null from FindFirstValue and so always receives 401.
        /// </summary>
        [HttpGet("userinfo/{id}")]
        public async Task<ActionResult<AuthUserInfo>> GetUserInfo(int id)
        {
            try
            {
                if (User.FindFirstValue(ClaimTypes.NameIdentifier) != id.ToString())
                {
                    return Unauthorized();
                }

                var userInfo = await _context.UserInfos.FindAsync(id);
                if (userInfo == null)
                {
                    return NotFound("User not found");
                }

                // Don't send sensitive data back to client
                userInfo.PasswordHash = null;
                userInfo.PasswordSalt = null;
                userInfo.SimplefinAccessToken = null;

                // No SaveChangesAsync follows in this method, so blanking the fields above only
                // alters the object that is returned.
                return Ok(userInfo);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error fetching user info for id: {id}");
                return StatusCode(500, "An unexpected error occurred");
            }
        }

        /// <summary>
        /// Parses the claim as an integer and returns only rows whose Id equals it. A missing or
        /// non-numeric claim gives 401 before the database is queried.
        /// </summary>
        [HttpGet("userinfo")]
        public async Task<ActionResult<IEnumerable<AuthUserInfo>>> GetAllUserInfo()
        {
            try
            {
                // A caller sees only the user they signed in as
                if (!int.TryParse(User.FindFirstValue(ClaimTypes.NameIdentifier), out var signedInId))
                {
                    return Unauthorized();
                }

                var userInfos = await _context.UserInfos.Where(u => u.Id == signedInId).ToListAsync();

                // Don't send sensitive data back to client
                foreach (var userInfo in userInfos)
                {
                    userInfo.PasswordHash = null;
                    userInfo.PasswordSalt = null;
                    userInfo.SimplefinAccessToken = null;
                }

                return Ok(userInfos);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error fetching all user info");
                return StatusCode(500, "An unexpected error occurred");
            }
        }

        /// <summary>
        /// The route id is checked against the body Id before the claim is checked, so a mismatched
        /// request gets 400 even from a caller who is not signed in.
        /// </summary>
        [HttpPut("userinfo/{id}")]
        public async Task<ActionResult> UpdateUserInfo(int id, [FromBody] UpdateUserInfoModel model)
        {
            try
            {
                if (id != model.Id)
                {
                    return BadRequest("ID mismatch");
                }

                if (User.FindFirstValue(ClaimTypes.NameIdentifier) != id.ToString())
                {
                    return Unauthorized();
                }

                var userInfo = await _context.UserInfos.FindAsync(id);
                if (userInfo == null)
                {
                    return NotFound("User not found");
                }

                userInfo.Description = model.Description;
                userInfo.eMail = model.EMail;
                // A changed setup token clears the stored access token. Resending the same value,
                // including null against null, keeps the access token.
                if (userInfo.SimplefinToken != model.SimplefinToken)
                {
                    // A new setup token is exchanged afresh at the next sync
                    userInfo.SimplefinAccessToken = null;
                }
                userInfo.SimplefinToken = model.SimplefinToken;
                userInfo.TwelveDataAPIKey = model.TwelveDataAPIKey;
                // Active is overwritten with the body value, and a bool omitted from the JSON
                // binds as false.
                userInfo.Active = model.Active;

                // Writes only the properties changed above on the tracked entity.
                await _context.SaveChangesAsync();
                return Ok("User info updated successfully");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error updating user info for id: {id}");
                return StatusCode(500, "An unexpected error occurred");
            }
        }
    }

    public class SetClientUserModel
    {
        [Required]
        public string ClientId { get; set; } = string.Empty;

        /// <summary>
        /// An int always has a value, so an omitted UserInfoId binds as 0 and then fails the claim
        /// comparison rather than [Required].
        /// </summary>
        [Required]
        public int UserInfoId { get; set; }
    }

    public class LoginModel
    {
        [Required]
        public string Description { get; set; } = string.Empty;

        [Required]
        public string Password { get; set; } = string.Empty;
    }

    /// <summary>
    /// On failed logins UserInfoId stays at its default of 0.
    /// </summary>
    public class LoginResponse
    {
        public bool IsAuthenticated { get; set; }
        public int UserInfoId { get; set; }
    }

    /// <summary>
    /// The length limits here match the SqlParameter sizes in RegisterUser.
    /// </summary>
    public class RegisterUser
    {
        [Required]
        [StringLength(30)]
        public string Description { get; set; } = string.Empty;

        /// <summary>
        /// Limits the plain password to 30 characters; only its derived hash and salt are stored.
        /// </summary>
        [Required]
        [StringLength(30)]
        public string Password { get; set; } = string.Empty;

        [Required]
        [StringLength(80)]
        public string PassPhrase { get; set; } = string.Empty;

        [Required]
        [StringLength(40)]
        [EmailAddress]
        public string Email { get; set; } = string.Empty;

        [StringLength(500)]
        public string? SimplefinToken { get; set; }
    }

    /// <summary>
    /// UpdateUserInfo copies each of these fields over the stored values, so a null EMail,
    /// SimplefinToken or TwelveDataAPIKey clears that column.
    /// </summary>
    public class UpdateUserInfoModel
    {
        [Required]
        public int Id { get; set; }

        [Required]
        [StringLength(30)]
        public string Description { get; set; } = string.Empty;

        [StringLength(40)]
        [EmailAddress]
        public string? EMail { get; set; }

        [StringLength(500)]
        public string? SimplefinToken { get; set; }

        [StringLength(500)]
        public string? TwelveDataAPIKey { get; set; }

        public bool Active { get; set; }
    }
}
