using System;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace LorraVex.TapIntegration.Config
{
    /// <summary>
    /// Configuration serialized to service.config
    /// Edit this class if you need to add more settings
    /// </summary>
    public class ServiceConfig
    {
        /// <summary>
        /// npgsql connection string
        /// </summary>
        public string Database { get; set; }

        /// <summary>
        /// Both element types must be listed here so the XmlSerializer can read either subclass
        /// inside the array.
        /// </summary>
        [XmlArrayItem(Type = typeof(Webtap))]
        [XmlArrayItem(Type = typeof(SmartTap))]
        public TapIntegrationConfig[] TapIntegrations { get; set; }

        /// <summary>
        /// Load config from filename. Throws exception if unsuccessful
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        public static ServiceConfig LoadFromFile(string filename)
        {
            var xml = new XmlSerializer(typeof(ServiceConfig));

            // Opened read-only; a missing file throws, which makes startup fail.
            using (var reader = new FileStream(filename, FileMode.Open, FileAccess.Read))
            {
                return (ServiceConfig)xml.Deserialize(reader);
            }
        }
    }
}
