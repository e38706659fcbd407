/*
 * Handles SectorModel records entirely through BaseController<SectorModel>, adding nothing of its
 * own.
 */
using portBE.Data;
using portBE.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Logging;

namespace portBE.Controllers
{
    public class SectorModelController : BaseController<SectorModel>
    {
        /// <summary>
        /// The injected context and logger go unchanged to the base constructor.
        /// </summary>
        public SectorModelController(ApplicationDbContext context, ILogger<SectorModelController> logger)
            : base(context, logger)
        {
        }
    }
}
