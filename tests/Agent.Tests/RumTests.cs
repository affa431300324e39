/*
 * Checks how RUM turns a client id into its RUM id and how it reads the client id from
 * tracelyzer.conf in the folder named by VALVAVIO_HOME_APM_DOTNET.
 */
using System;
using System.IO;
using ValvaVio.Agent;
using Xunit;

namespace Agent.Tests
{
    public class RumTests
    {
        [Fact]
        public void ClientIdBecomesTheUrlSafeRumIdAndAMalformedOneNothing()
        {
            Assert.Equal("Tp4_nIZYaxliTgadQpR2ug59wgw", RUM.ClientIdToRUMId("8a3b5f0e-6c1d-4e2f-9a7b-0c1d2e3f4a5b"));
            // A client id that is cut short yields an empty string, not an exception.
            Assert.Equal(string.Empty, RUM.ClientIdToRUMId("8a3b5f0e-6c1d-4e2f-9a7b"));
        }

        [Fact]
        public void ClientIdComesFromTracelyzerConfInTheHomeFolder()
        {
            // The variable is process-wide, so its old value is saved here and restored in
            // finally.
            string previous = Environment.GetEnvironmentVariable("VALVAVIO_HOME_APM_DOTNET");
            string home = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(home);
            // The expected id is the one on the last line, so the spaced clientid line is not what
            // comes back.
            File.WriteAllText(Path.Combine(home, "tracelyzer.conf"), "# agent\nclientid = spaced\nclientid=0f0e0d0c-0b0a-4998-8776-655443322110\n");
            try
            {
                Environment.SetEnvironmentVariable("VALVAVIO_HOME_APM_DOTNET", home);
                Assert.Equal("0f0e0d0c-0b0a-4998-8776-655443322110", RUM.GetClientId());
                Environment.SetEnvironmentVariable("VALVAVIO_HOME_APM_DOTNET", null);
                Assert.Equal(string.Empty, RUM.GetClientId());
            }
            finally
            {
                Environment.SetEnvironmentVariable("VALVAVIO_HOME_APM_DOTNET", previous);
            }
        }
    }
}
