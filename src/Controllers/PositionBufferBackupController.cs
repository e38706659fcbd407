/*
 * Serves PositionBufferBackup records through BaseController<PositionBufferBackup>, declaring
 * nothing beyond its constructor.
 */
using portBE.Data;
using portBE.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Logging;

namespace portBE.Controllers
{
    public class PositionBufferBackupController : BaseController<PositionBufferBackup>
    {
        /// <summary>
        /// The context and logger pass unchanged to the base, which holds them.
        /// </summary>
        public PositionBufferBackupController(ApplicationDbContext context, ILogger<PositionBufferBackupController> logger)
            : base(context, logger)
        {
        }
    }
}
