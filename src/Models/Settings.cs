/*
 * Maps the Settings table, exposing only its integer key.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace portBE.Models;

    [Table("Settings")]
    public class Settings
    {
        [Key]
        public int Id { get; set; }
    }
