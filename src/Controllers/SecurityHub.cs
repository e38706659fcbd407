/*
 * Declares a SignalR hub with no members of its own and two plain property classes holding
 * security names, asset types and prices.
 */
using Microsoft.AspNetCore.SignalR;
using System.Runtime.CompilerServices;

namespace portBE.Controllers
{ 
    public class SecurityHub : Hub
    {
    }
    public class SecurityPlaceholder
    {
        public string Name { get; set; }
    }
    public class SecurityData
    {
        public string AssetType { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Nullable, so a missing price stays null instead of reading as zero.
        /// </summary>
        public decimal? Price { get; set; }
    }
}
