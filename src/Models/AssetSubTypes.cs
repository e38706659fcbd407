/*
 * Maps the AssetSubType table: an Id, a plain AssetTypeId integer with no declared foreign key,
 * and an optional description.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace portBE.Models
{
    [Table("AssetSubType")]
    public class AssetSubType
    {
        [Key]
        public int Id { get; set; }

        public int AssetTypeId { get; set; }

        [StringLength(30)]
        public string? Description { get; set; }
    }
}
