/*
 * Handles RebalModel records entirely through BaseController<RebalModel>, declaring no members
 * besides this constructor.
 */
using portBE.Data;
using portBE.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Logging;

namespace portBE.Controllers
{
    public class RebalModelController : BaseController<RebalModel>
    {

        /// <summary>
        /// Both dependencies are forwarded unchanged to the base.
        /// </summary>
        public RebalModelController(ApplicationDbContext context, ILogger<RebalModelController> logger)
            : base(context, logger)
        {
        }
    }
}
