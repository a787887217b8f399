using LorraVex.TapIntegration.Beconet.Webtap;

namespace LorraVex.TapIntegration.Config
{
    /// <summary>
    /// Configuration for a Webtap integration. Should be generic 
    /// </summary>
    public class Webtap : TapIntegrationConfig
    {
        /// <summary>
        /// Example: http://192.168.0.126
        /// </summary>
        public string Url { get; set; }

        /// <summary>
        /// Each config creates its own client, so one Webtap entry stands for one tap.
        /// </summary>
        public override TapIntegerationBase CreateIntegration()
        {
            return new WebtapIntegration(Id, Url);
        }
    }
}
