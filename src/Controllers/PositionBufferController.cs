/*
 * Handles PositionBuffer records entirely through BaseController<PositionBuffer>, with no members
 * added here.
 */
using portBE.Data;
using portBE.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Logging;

namespace portBE.Controllers
{
    public class PositionBufferController : BaseController<PositionBuffer>
    {
        /// <summary>
        /// Its only work is forwarding both injected dependencies to the base.
        /// </summary>
        public PositionBufferController(ApplicationDbContext context, ILogger<PositionBufferController> logger)
            : base(context, logger)
        {
        }
    }
}
