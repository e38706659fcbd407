/*
 * Binds the generic BaseController to UserInfo, giving it the database context and a logger typed
 * to this controller.
 */
using portBE.Data;
using portBE.Models;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Authorization;


namespace portBE.Controllers
{
    // Every user's passwords and tokens: signed-in callers only
    [Authorize]
    public class UserInfoController : BaseController<UserInfo>
    {
        /// <summary>
        /// Both dependencies go unchanged to the base constructor; this class adds no state or
        /// actions of its own.
        /// </summary>
        public UserInfoController(ApplicationDbContext context, ILogger<UserInfoController> logger)
            : base(context, logger)
        {
        }
    }
}
