using portBE.Data;
using portBE.Models;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Authorization;


namespace portBE.Controllers
{
    public class UserInfoController : BaseController<UserInfo>
    {
        public UserInfoController(ApplicationDbContext context, ILogger<UserInfoController> logger)
            : base(context, logger)
        {
        }
    }
}
