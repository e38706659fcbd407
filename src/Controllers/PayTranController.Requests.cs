/*
 * Request bodies for creating and updating pay transactions, each optionally carrying a list of
 * expense lines keyed by category.
 */
using Azure.Core;
using Azure.Identity;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Authorization;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.VisualBasic;
using portBE.Models;
using System;
using YahooFinanceApi;
using static System.Net.Mime.MediaTypeNames;


namespace portBE.Controllers
{
    /// <summary>
    /// Nullable members may be left out of a request and stay null, while omitted non-nullable
    /// members keep their defaults: zero for numbers and DateTime.MinValue for PayDate.
    /// </summary>
    public class PayTranCreateRequest
    {
        public int PayMasterId { get; set; }
        public DateTime PayDate { get; set; }
        public int Year { get; set; }
        public decimal GrossAmount { get; set; }
        public decimal NetAmount { get; set; }
        public decimal? Retirement401KAmount { get; set; }
        public string? Description { get; set; }
        public decimal? NetPayAccount1Amount { get; set; }
        public decimal? NetPayAccount2Amount { get; set; }
        public decimal? NetPayAccount3Amount { get; set; }
        public List<PayTranExpenseRequest>? Expenses { get; set; }
    }

    /// <summary>
    /// Adds no members, so an update carries exactly the same fields as a create, expenses
    /// included.
    /// </summary>
    public class PayTranUpdateRequest : PayTranCreateRequest
    {
    }

    /// <summary>
    /// Pairs an expense category id with the amount for that category.
    /// </summary>
    public class PayTranExpenseRequest
    {
        public int PayMasterExpenseCategoryId { get; set; }
        public decimal Amount { get; set; }
    }
}
