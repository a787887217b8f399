/*
 * A key/value row: Eigenschap is the key and Waarde holds the value as text.
 */
using System.ComponentModel.DataAnnotations;

namespace LorraVex.Entities
{
    public class Eigenschappen
    {
        [Required]
        [Key]
        public string Eigenschap { get; set; }
        public string Waarde { get; set; }
    }
}
