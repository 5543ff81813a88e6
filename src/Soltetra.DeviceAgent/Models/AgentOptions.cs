/*
 * Holds the agent's listener settings: HTTP and HTTPS ports with defaults, an HTTPS switch with
 * certificate path and password, and allowed origins.
 */
using System.Collections.Generic;

namespace Soltetra.DeviceAgent.Models
{
    public class AgentOptions
    {
        public int HttpPort { get; set; } = 17890;
        public int HttpsPort { get; set; } = 17891;
        public bool HttpsEnabled { get; set; }
        public string CertificatePath { get; set; }
        public string CertificatePassword { get; set; }
        public List<string> AllowedOrigins { get; set; } = new List<string>();
    }
}
