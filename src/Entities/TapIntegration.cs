/*
 * One row per configured integration, keyed by its config Id. Vendor and Protocol are overwritten
 * at startup, and State holds the integration's last serialized polling position.
 */
using System.ComponentModel.DataAnnotations;

namespace LorraVex.Entities
{
    public class TapIntegration
    {
        [Key]
        [Required]
        public string TapIntegrationId { get; set; }

        [Required]
        public string Vendor { get; set; }

        [Required]
        public string Protocol { get; set; }

        /// <summary>
        /// Saved state in JSON format
        /// </summary>
        public string State { get; set; }
    }  
}
