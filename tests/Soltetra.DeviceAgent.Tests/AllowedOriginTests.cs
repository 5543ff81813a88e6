/*
 * Expects IsAllowedOrigin to pass localhost with no patterns, ignore case and a trailing slash,
 * admit subdomains through a wildcard and refuse unlisted or empty origins.
 */
using Xunit;

namespace Soltetra.DeviceAgent.Tests
{
    public class AllowedOriginTests
    {
        [Theory]
        [InlineData("http://localhost:5173", true)]
        [InlineData("https://POS.Soltetra.com", true, "https://pos.soltetra.com/")]
        [InlineData("https://sucursal1.soltetra.com", true, "https://pos.soltetra.com", "https://*.soltetra.com")]
        [InlineData("https://otro-sitio.com", false, "https://pos.soltetra.com", "https://*.soltetra.com")]
        [InlineData("https://pos.soltetra.com", false)]
        [InlineData("", false, "https://*.soltetra.com")]
        public void IsAllowedOrigin_AcceptsLoopbackAndConfiguredOriginsOnly(string origin, bool expected, params string[] patterns)
        {
            // Every InlineData value after the expectation lands in the params pattern array.
            Assert.Equal(expected, Program.IsAllowedOrigin(origin, patterns));
        }
    }
}
