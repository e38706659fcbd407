/*
 * Maps the AssetType table: an integer key and an optional description of up to 30 characters.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace portBE.Models
{
    [Table("AssetType")]
    public class AssetType
    {
        [Key]
        public int Id { get; set; }

        [StringLength(30)]
        public string? Description { get; set; }
    }
}
