/*
 * Handles PositionBackup records entirely through BaseController<PositionBackup>, which does all
 * the work.
 */
using portBE.Data;
using portBE.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Logging;

namespace portBE.Controllers
{
    public class PositionBackupController : BaseController<PositionBackup>
    {
        /// <summary>
        /// The constructor only forwards its context and logger to the base class.
        /// </summary>
        public PositionBackupController(ApplicationDbContext context, ILogger<PositionBackupController> logger)
            : base(context, logger)
        {
        }
    }
}
