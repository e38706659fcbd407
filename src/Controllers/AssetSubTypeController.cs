/*
 * Exposes AssetSubType records through the generic base controller, passing it the database
 * context and a logger.
 */
using Microsoft.AspNetCore.Mvc;
using portBE.Data;
using portBE.Models;

namespace portBE.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class AssetSubTypeController : BaseController<AssetSubType>
    {
        public AssetSubTypeController(ApplicationDbContext context, ILogger<AssetSubTypeController> logger)
            : base(context, logger)
        {
        }
    }
}
