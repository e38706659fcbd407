/*
 * Serves SectorModelTarget records through BaseController<SectorModelTarget>, with all behavior
 * coming from the base.
 */
using portBE.Data;
using portBE.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Logging;

namespace portBE.Controllers
{
    public class SectorModelTargetController : BaseController<SectorModelTarget>
    {
        /// <summary>
        /// The constructor does nothing beyond forwarding its context and logger.
        /// </summary>
        public SectorModelTargetController(ApplicationDbContext context, ILogger<SectorModelTargetController> logger)
            : base(context, logger)
        {
        }
    }
}
