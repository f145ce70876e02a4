/*
 * Checks the service's lifecycle from outside, through HTTP and its event log. A normal start
 * answers the authenticated health check, refuses it without the header and logs its start, listen
 * and stop lines. When another listener already holds the port, startup fails, the process exits
 * on its own and the HTTP error is logged.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace CCUREConnectorService.Tests
{
    public class ServiceTests
    {
        [Fact]
        public void StartsAnswersHealthCheckAndStops()
        {
            using (var service = new Service())
            {
                var alive = service.Get();
                Assert.Equal(HttpStatusCode.OK, alive.StatusCode);
                Assert.Equal("Activity server alive.", alive.Content.ReadAsStringAsync().Result);
                // Without the xpe_ccure header the same GET is refused with 401.
                Assert.Equal(HttpStatusCode.Unauthorized, service.Get(header: null).StatusCode);
                service.Stop();

                string log = service.Log();
                Assert.Contains("Starting CCURE Connector Service.", log);
                Assert.Contains("CCURE Connector Service listening for scans on port " + service.Port, log);
                Assert.Contains("Stopping CCURE Connector Service.", log);
                Assert.Contains("CCURE Connector Service stopped.", log);
                // The copy's config is read after the service has stopped, and it must still
                // contain the element named ClientSession.
                Assert.Contains("name=\"ClientSession\"", System.IO.File.ReadAllText(service.Dir + "/CCUREConnectorService.exe.config"));
            }
        }

        [Fact]
        public void PortTakenLogsTheHttpErrorAndStops()
        {
            // Port 0 gets a free port, which stays bound until the finally block, so the service's
            // listener cannot take it.
            var taken = new TcpListener(IPAddress.Any, 0);
            taken.Start();
            try
            {
                using (var service = new Service(new Dictionary<string, string>(), ((IPEndPoint)taken.LocalEndpoint).Port))
                {
                    // The service is expected to exit by itself within 30 seconds, without Stop.
                    Assert.True(service.WaitForExit());
                    string log = service.Log();
                    Assert.Contains("Error in starting CCURE Connector Service: \n\nError in starting CCURE Connector HTTP server: ", log);
                    Assert.Contains("Error in starting service: ", log);
                    Assert.Contains("CCURE Connector Service stopped.", log);
                }
            }
            finally
            {
                taken.Stop();
            }
        }
    }
}
