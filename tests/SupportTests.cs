using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using Servers;
using SOLNOTEC.Devices;
using SOLNOTEC.License;
using SOLNOTEC.Support;
using Xunit;

public class SupportTests
{
    /// <summary>
    /// Checks the condition every 100 ms until it holds or time runs out, then checks once more, so
    /// a condition met at the deadline still passes.
    /// </summary>
    internal static bool waitFor(Func<bool> done, int seconds)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!done() && DateTime.UtcNow < until)
        {
            Thread.Sleep(100);
        }

        return done();
    }

    [Fact]
    public void Polling_backs_off_on_failures_resets_on_success_and_stops_when_released()
    {
        var times = new List<DateTime>();
        var errors = new List<string>();
        var scope = new object();
        // The poll is created after ambient is set; releasing that scope later stops the poll and
        // clears ambient.
        SOLNOTECPolling.ambient = scope;
        var p = new SOLNOTECPolling { backoffMaximum = 3 };
        p.onException = (where, e) => errors.Add(e.Message);
        p.onTimedout = () =>
        {
            lock (times) times.Add(DateTime.UtcNow);
            // Ticks 1 to 3 fail and tick 4 succeeds, so the gaps run 1, 1, 2, 3 and then back to
            // 1. The n-th failure in a row makes the next gap n seconds, here up to
            // backoffMaximum, and a success restores the start interval.
            if (times.Count < 4) p.Failed(); else p.Succeeded();
            // The throw comes after Failed, so the failure still counts. The exception reaches
            // onException and polling goes on.
            if (times.Count == 1) throw new InvalidOperationException("first");
        };

        var start = DateTime.UtcNow;
        p.Start(1);
        Assert.True(waitFor(() => times.Count == 5, 12));
        SOLNOTECPolling.release(scope);

        var gaps = times.Select((t, i) => (t - (i == 0 ? start : times[i - 1])).TotalSeconds).ToList();
        // Each gap may be 0.1 s early or 0.9 s late.
        Assert.All(gaps.Zip(new[] { 1, 1, 2, 3, 1 }), g => Assert.InRange(g.First, g.Second - 0.1, g.Second + 0.9));
        Assert.Equal(new[] { "first" }, errors);
        Assert.Null(SOLNOTECPolling.ambient);
        Thread.Sleep(1500);
        Assert.Equal(5, times.Count);
    }

    [Fact]
    public void Http_links_only_to_web_addresses_and_tries_again_only_without_answer()
    {
        using (var refusing = new LicenseServer(Ports.Free()))
        using (var http = new SOLNOTECHttp(false, true))
        {
            Assert.False(http.Link("ftp://127.0.0.1/", 5, "test"));
            Assert.False(http.Link("http://no host!:8060", 5, "test"));

            // Link does not contact the address; the single request below comes from getString.
            Assert.True(http.Link($"http://127.0.0.1:{refusing.Port}", 5, "test"));
            // getString returns the body even for a 403, and Answered true with Succeeded false
            // marks a refusal rather than silence.
            Assert.Equal("refused", http.getString("/query/apps", 3));
            Assert.True(http.Answered && !http.Succeeded && http.Status == 403);
            Assert.Single(refusing.Requests);

            // Linking to a port nothing listens on still succeeds; the failure shows only when
            // posting.
            Assert.True(http.Link($"http://127.0.0.1:{Ports.Free()}", 5, "test"));
            http.postNoResponse("/keypress/Home", 2);
            Assert.False(http.Answered);
            Assert.NotEqual(String.Empty, http.NoAnswerReason);
        }
    }

    [Fact]
    public void AesGcm_matches_the_platform_and_refuses_a_changed_tag()
    {
        var key = RandomNumberGenerator.GetBytes(32);
        var iv = RandomNumberGenerator.GetBytes(12);
        var plain = RandomNumberGenerator.GetBytes(37);
        var aad = RandomNumberGenerator.GetBytes(20);
        var cipher = new byte[plain.Length];
        var tag = new byte[16];
        using (var gcm = new AesGcm(key, 16))
        {
            gcm.Encrypt(iv, plain, cipher, tag, aad);
        }

        var sealedText = SOLNOTECAesGcm.encrypt(key, iv, plain, aad);
        // The output is the ciphertext followed by the 16-byte tag.
        Assert.Equal(cipher.Concat(tag), sealedText);
        Assert.Equal(plain, SOLNOTECAesGcm.decrypt(key, iv, sealedText, aad));

        // Flipping a bit of the tag makes decrypt return null.
        sealedText[sealedText.Length - 1] ^= 1;
        Assert.Null(SOLNOTECAesGcm.decrypt(key, iv, sealedText, aad));
    }

    [Fact]
    public void Debug_switch_follows_the_flag_files_and_logs_only_while_on()
    {
        var user = Directory.CreateDirectory("user").FullName;
        var assemblyFlag = Path.Combine(user, "SOLNOTEC.SDK.Roku.AppLauncher");
        var moduleFlag = Path.Combine(user, SOLNOTECLogger.cModuleFlag);
        var logged = new List<string>();
        File.WriteAllText(assemblyFlag, "");
        try
        {
            using (var s = new SOLNOTECDebugSwitch(typeof(SOLNOTECRoku).Assembly, "test", false))
            {
                s.Logger.displayMessage = logged.Add;
                s.Start();
                Assert.True(s.IsOn);
                s.Log("while on");

                File.Delete(assemblyFlag);
                // The switch notices the deleted flag on its own within five seconds, and the log
                // written while off is dropped.
                Assert.True(waitFor(() => !s.IsOn, 5));
                s.Log("while off");

                File.WriteAllText(moduleFlag, "");
                Assert.True(waitFor(() => s.IsOn, 5));
            }
        }
        finally
        {
            File.Delete(assemblyFlag);
            File.Delete(moduleFlag);
        }

        Assert.Equal(new[] { "while on" }, logged);
    }

    [Fact]
    public void Debug_switch_stays_on_from_the_start()
    {
        using (var s = new SOLNOTECDebugSwitch(typeof(SOLNOTECRoku).Assembly, "test", true))
        {
            var logged = new List<string>();
            s.Logger.displayMessage = logged.Add;
            // With true as the third constructor argument the switch stays on even though alsoOn
            // says false.
            s.alsoOn = () => false;
            s.Start();
            s.Log("logged");
            Assert.True(s.IsOn);
            Assert.Equal(new[] { "logged" }, logged);
        }
    }

    [Fact]
    public void Home_version_prefers_firmware_and_is_asked_again_until_known()
    {
        try
        {
            Environment.SetEnvironmentVariable("CRESTRON_VERSION", null);
            Assert.Equal(String.Empty, SOLNOTECHomeVersion.version());
            // The unknown version is an empty string, and atLeast with true as its third argument
            // then counts as met.
            Assert.True(SOLNOTECHomeVersion.atLeast(9, 0, true));

            Environment.SetEnvironmentVariable("CRESTRON_VERSION", "Version 3.1.2 Firmware 2.8.7");
            // With both numbers present, the one after Firmware is taken.
            Assert.Equal("2.8.7", SOLNOTECHomeVersion.version());
            Assert.True(SOLNOTECHomeVersion.atLeast(2, 8));
            // Once the version is known it decides even with true: 2.8.7 is below both 2.9 and
            // 3.0.
            Assert.False(SOLNOTECHomeVersion.atLeast(2, 9, true));
            Assert.False(SOLNOTECHomeVersion.atLeast(3, 0, true));

            Environment.SetEnvironmentVariable("CRESTRON_VERSION", "Firmware 4.0.0");
            // A known version is kept, so the new variable changes nothing, while the empty result
            // earlier was asked again.
            Assert.Equal("2.8.7", SOLNOTECHomeVersion.version());
        }
        finally
        {
            Environment.SetEnvironmentVariable("CRESTRON_VERSION", null);
        }
    }
}
