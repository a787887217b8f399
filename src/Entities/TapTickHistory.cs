using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace LorraVex.Entities
{
    /// <summary>
    /// Fixed table name, which bypasses the snake_case naming for this table.
    /// </summary>
    [Table("taptick_history_v2")]
    public class TapTickHistory
    {
        /// <summary>
        /// Maybe not necessary to have a dedicated key, but we do it anyway
        /// </summary>
        [Required]
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public long Id { get; set; }

        [Required]
        public string TapIntegrationId { get; set; }

        [Required]
        public string TapIdentity { get; set; }

        /// <summary>
        /// Meaning depends on the integration: 1 per sale for SmartTap, flow amount for Webtap.
        /// </summary>
        public int Quantity { get; set; }
        public DateTimeOffset RecordedTs { get; set; }
        public string OriginalData { get; set; }
    }
}
