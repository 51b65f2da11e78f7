using System;
using System.Linq;
using System.Threading;
using Servers;
using SOLNOTEC.License;
using Xunit;

public class LicenseKeyTests
{
    [Fact]
    public void Key_is_asked_of_the_server_when_it_changes_and_stays_unlicensed()
    {
        using (var server = new LicenseServer(Ports.Free()))
        {
            Environment.SetEnvironmentVariable(LicenseKey.cServerSetting, $"http://127.0.0.1:{server.Port}/");
            try
            {
                var changes = 0;
                using (var key = new LicenseKey(typeof(LicenseKey).Assembly, 3600))
                {
                    key.setID("ROKU_ROOM");
                    key.setBundle("HOME");
                    key.onLicensed = () => changes++;

                    // A false first argument sends nothing at all.
                    key.applyKey(false, true, "no key item");
                    Assert.Empty(server.Requests);

                    key.applyKey(true, true, "any key");
                    key.applyKey(true, false, "any key");
                    // Only one request goes out: the repeat with the same text and false as the
                    // second argument asks nothing. The space in the key goes out escaped as %20.
                    var asked = Assert.Single(server.Requests);
                    Assert.StartsWith("GET /license?product=ROKU_ROOM&bundle=HOME&key=any%20key&version=", asked);

                    key.applyKey(true, true, "other");
                    Assert.Contains("key=other", server.Requests.Last());
                    Assert.False(key.isLicensed);
                }

                Assert.Equal(0, changes);

                using (var key = new LicenseKey(typeof(LicenseKey).Assembly, 1))
                {
                    key.applyKey(true, false, null);
                    // The two earlier requests plus at least three more show that this key asks
                    // again while it stays refused.
                    Assert.True(SupportTests.waitFor(() => server.Requests.Count >= 5, 5));
                }

                var count = server.Requests.Count;
                // After Dispose the count must hold for a second and a half.
                Thread.Sleep(1500);
                Assert.Equal(count, server.Requests.Count);
            }
            finally
            {
                Environment.SetEnvironmentVariable(LicenseKey.cServerSetting, null);
            }
        }
    }
}
