/*
 * Serves PositionImport records through BaseController<PositionImport>, so its behavior comes from
 * there.
 */
using portBE.Data;
using portBE.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Logging;

namespace portBE.Controllers
{
    public class PositionImportController : BaseController<PositionImport>
    {

        /// <summary>
        /// The context and logger are handed straight to the base constructor.
        /// </summary>
        public PositionImportController(ApplicationDbContext context, ILogger<PositionImportController> logger)
            : base(context, logger)
        {
        }
    }
}
