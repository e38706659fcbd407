/*
 * Maps UserPortfolio rows, each a described portfolio linked to a user only through the UserInfoId
 * integer.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace portBE.Models;

[Table("UserPortfolio")]
public class UserPortfolio
{
    [Key]
    public int Id { get; set; }
    public int UserInfoId { get; set; }
    public string Description { get; set; } = string.Empty;
}
