namespace LorraVex.TapIntegration.Config
{
    /// <summary>
    /// Settings every integration in service.config has.
    /// </summary>
    public abstract class TapIntegrationConfig
    {
        /// <summary>
        /// Integration id, also the name of its poll job
        /// </summary>
        public string Id { get; set; }

        public bool Enabled { get; set; }

        public abstract TapIntegerationBase CreateIntegration();
    }
}
