/*
 * Serves RebalModelTarget records through BaseController<RebalModelTarget>, which supplies
 * everything this class does.
 */
using portBE.Data;
using portBE.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Logging;

namespace portBE.Controllers
{
    public class RebalModelTargetController : BaseController<RebalModelTarget>
    {
        /// <summary>
        /// The constructor passes its context and logger directly to the base.
        /// </summary>
        public RebalModelTargetController(ApplicationDbContext context, ILogger<RebalModelTargetController> logger)
            : base(context, logger)
        {
        }
    }
}
