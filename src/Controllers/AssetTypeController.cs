/*
 * Exposes AssetType records through the generic base controller, passing it the database context
 * and a logger.
 */
using Microsoft.AspNetCore.Mvc;
using portBE.Data;
using portBE.Models;

namespace portBE.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class AssetTypeController : BaseController<AssetType>
    {
        public AssetTypeController(ApplicationDbContext context, ILogger<AssetTypeController> logger)
            : base(context, logger)
        {
        }
    }
}
