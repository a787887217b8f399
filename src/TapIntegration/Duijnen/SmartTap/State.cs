/*
 * SmartTap polling position: the highest transaction id already processed, stored as JSON.
 */
using LorraVex.TapIntegration;

namespace LorraVex.TapIntegration.Duijnen.SmartTap
{
    /// <summary>
    /// Integration state
    /// </summary>
    internal class State
    {
        public int LastId { get; set; }
    }
}
