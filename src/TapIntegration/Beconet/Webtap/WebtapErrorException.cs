using System;

namespace LorraVex.TapIntegration.Beconet.Webtap
{
    /// <summary>
    /// The tap answered ERROR; the message is the reason it gave.
    /// </summary>
    public class WebtapErrorException : Exception
    {
        public WebtapErrorException(string message)
            : base(message)
        {
        }
    }
}
