/*
 * Handles SecurityTranImportBuffer records entirely through
 * BaseController<SecurityTranImportBuffer>, declaring only a constructor here.
 */
using portBE.Data;
using portBE.Models;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Authorization;

namespace portBE.Controllers
{
    public class SecurityTranImportBufferController : BaseController<SecurityTranImportBuffer>
    {
        /// <summary>
        /// Both injected dependencies pass straight to the base, whose logger category is this
        /// controller type.
        /// </summary>
        public SecurityTranImportBufferController(ApplicationDbContext context, ILogger<SecurityTranImportBufferController> logger)
            : base(context, logger)
        {
        }
    }
}
