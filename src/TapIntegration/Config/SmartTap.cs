/*
 * SmartTap settings read from the XML config. CreateIntegration passes the config Id, Url, bearer
 * Token and LocationId to a new SmartTapIntegration.
 */
using LorraVex.TapIntegration.Duijnen.SmartTap;

namespace LorraVex.TapIntegration.Config
{
    public class SmartTap : TapIntegrationConfig
    {
        public string Url { get; set; }
        public string Token { get; set; }
        public int LocationId { get; set; }

        public override TapIntegerationBase CreateIntegration()
        {
            return new SmartTapIntegration(Id, Url, Token, LocationId);
        }
    }
}
