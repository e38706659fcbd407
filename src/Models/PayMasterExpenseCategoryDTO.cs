/*
 * Flattens PayMasterExpenseCategory for clients, replacing its two navigation properties with
 * their descriptions.
 */
namespace portBE.Models;

    public class PayMasterExpenseCategoryDTO
    {
        public int Id { get; set; }
        public int PayMasterId { get; set; }
        /// <summary>
        /// PayMasterDescription and FinCatgDescription come from the related rows, so the builder
        /// must load or join them.
        /// </summary>
        public string PayMasterDescription { get; set; }
        public int FinCatgId { get; set; }
        public string FinCatgDescription { get; set; }
        public string Description { get; set; }
        public string CategoryType { get; set; }
        public bool IsPreTax { get; set; }
        public bool IsPostTax { get; set; }
        public bool Active { get; set; }
        public int SortOrder { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
    }
