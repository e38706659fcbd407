/*
 * Serves FidelityBritevan records purely through BaseController<FidelityBritevan>, adding no
 * members of its own.
 */
using Microsoft.AspNetCore.Mvc;
using portBE.Data;
using portBE.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using portBE.Services;
using System.Text.Json;

using Microsoft.AspNetCore.Authorization;

namespace portBE.Controllers
{
    public class FidelityBritevanController : BaseController<FidelityBritevan>
    {
        /// <summary>
        /// The injected context and logger go straight to the base constructor, so the logger's
        /// category is this controller type.
        /// </summary>
        public FidelityBritevanController(ApplicationDbContext context, ILogger<FidelityBritevanController> logger)
            : base(context, logger)
        {
        }
    }
}
