/*
 * Maps the RecurringTransaction table: an amount for an account that repeats monthly between a
 * start date and an optional end date.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace portBE.Models;

    [Table("RecurringTransaction")]
    public class RecurringTransaction
    {
        [Key]
        public int Id { get; set; }

        public int AccountId { get; set; }

        [StringLength(100)]
        public string Description { get; set; }

        [Column(TypeName = "decimal(18, 2)")]
        public decimal Amount { get; set; }

        // Day of the month on which the transaction recurs
        public int DayOfMonth { get; set; }

        public DateTime StartDate { get; set; }

        /// <summary>
        /// A null EndDate leaves the recurrence open-ended.
        /// </summary>
        public DateTime? EndDate { get; set; }

        /// <summary>
        /// Active is a separate flag from the date range.
        /// </summary>
        public bool Active { get; set; }
    }
