using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Servers;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using Xunit;

public class RokuTests
{
    /// <summary>
    /// Of these five entries only the first two survive linking: the menu entry, the one without an
    /// id and the one without a name are left out.
    /// </summary>
    internal static readonly string[] apps = { "11:appl:Netflix", "12:tvin:HDMI 1", "13:menu:Home", ":appl:No id", "14:appl:" };

    internal static RokuPlayer player(bool isTv = false, string powerMode = "PowerOn", IEnumerable<string> list = null)
    {
        return new RokuPlayer(Ports.Free(), "Den", "X123", isTv, powerMode, list ?? apps);
    }

    [Fact]
    public void Link_reads_the_player_and_launches_its_apps()
    {
        using (var p = player(isTv: true))
        using (var roku = new SOLNOTECRoku())
        {
            Assert.True(roku.Link("127.0.0.1", p.Port));

            // The ID is built from the serial number: X123 gives Roku_X123.
            Assert.Equal("Roku_X123", roku.Apps.ID);
            Assert.Equal("Den", roku.Apps.Name);
            Assert.True(roku.IsTV);
            Assert.Equal("PowerOn", roku.PowerMode);
            Assert.Equal(new[] { "11 Netflix", "12 HDMI 1" }, roku.Apps.Apps.Select(a => a.Id + " " + a.Name));
            // A fresh link leaves the list unavailable; the polling test sees it turn true.
            Assert.False(roku.Apps.isAvailable);

            // A TV that is on gets no power key.
            Assert.True(roku.launch(roku.Apps.Apps[1]));
            Assert.True(roku.keypress("Home"));
            Assert.Equal(new[] { "GET /query/device-info", "GET /query/apps", "GET /query/device-info", "POST /launch/12", "POST /keypress/Home" }, p.Requests);
            Assert.Equal("PowerOn", p.PowerMode);
        }
    }

    [Fact]
    public void Launch_wakes_a_TV_that_is_not_on_and_reports_an_unknown_app()
    {
        using (var p = player(isTv: true, powerMode: "DisplayOff"))
        using (var roku = new SOLNOTECRoku())
        {
            var errors = new List<string>();
            roku.onError = errors.Add;
            Assert.True(roku.Link("127.0.0.1", p.Port));

            Assert.True(roku.launch(roku.Apps.Apps[0]));
            // Skip(2) drops the two link requests. The launch reads device-info, sees DisplayOff,
            // presses power, then launches.
            Assert.Equal(new[] { "GET /query/device-info", "POST /keypress/power", "POST /launch/11" }, p.Requests.Skip(2));
            Assert.Equal("PowerOn", p.PowerMode);

            Assert.False(roku.launch(new SOLNOTECRokuApp { Id = "99", Name = "Gone" }));
            // The player answers 404 for the unknown id, so launch returns false and onError gets
            // the app's name with the status.
            Assert.Equal(new[] { "launch( \"Gone\" ) response status 404" }, errors);
        }
    }

    [Fact]
    public void Link_reports_a_blank_host_a_closed_port_and_a_refusal()
    {
        var said = new List<string>();
        using (var refusing = new LicenseServer(Ports.Free()))
        using (var roku = new SOLNOTECRoku())
        {
            roku.onInvalidIP = () => said.Add("invalid");
            roku.onErrata = e => said.Add("errata " + e);
            roku.onError = e => said.Add("error " + e);

            Assert.False(roku.Link(" "));
            Assert.False(roku.Link("127.0.0.1", Ports.Free()));
            Assert.False(roku.Link("127.0.0.1", refusing.Port));
            Assert.Null(roku.Apps);
        }

        Assert.Equal(new[] { "invalid", "errata SOLNOTECRoku: \"/query/device-info\"", "error SOLNOTECRoku: status 403 maximum connections" }, said);
    }

    [Fact]
    public void Apps_launch_by_name_and_index_and_ignore_the_unknown()
    {
        using (var p = player())
        using (var roku = new SOLNOTECRoku())
        {
            Assert.True(roku.Link("127.0.0.1", p.Port));
            var list = roku.Apps;

            Assert.Equal("12", list.Find("HDMI 1").Id);
            // Find compares names case-sensitively.
            Assert.Null(list.Find("hdmi 1"));
            Assert.True(list.launch("Netflix"));
            Assert.False(list.launch("Hulu"));
            // setPress takes a zero-based index: 1 launches id 12, while 2 and -1 lie outside the
            // two apps and send nothing.
            list.setPress(1, null);
            list.setPress(2, null);
            list.setPress(-1, null);

            Assert.Equal(new[] { "POST /launch/11", "POST /launch/12" }, p.Requests.Skip(2));
        }
    }

    [Fact]
    public void Polls_follow_app_changes_and_outages()
    {
        using (var changing = player())
        using (var failing = player())
        using (var a = new SOLNOTECRoku())
        using (var b = new SOLNOTECRoku())
        {
            var updated = new List<SOLNOTECBaseDevice>();
            // The list is locked because updates can arrive from polling threads.
            a.onUpdate = d => { lock (updated) updated.Add(d); };
            b.onUpdate = a.onUpdate;
            Assert.True(a.Link("127.0.0.1", changing.Port));
            Assert.True(b.Link("127.0.0.1", failing.Port));

            changing.SetApps(new[] { "11:appl:Netflix", "15:appl:Plex" });
            // b is marked available by hand so that the outage has to turn it off. Its player
            // closes before the next poll.
            b.Apps.isAvailable = true;
            failing.Dispose();

            // Waits at most the alive period plus fifteen seconds for one update from each driver.
            var until = DateTime.UtcNow.AddSeconds(SOLNOTECRoku.cAliveSeconds + 15);
            while (DateTime.UtcNow < until && updated.Count < 2)
            {
                Thread.Sleep(250);
            }

            Assert.Equal(2, updated.Count);
            Assert.True(a.Apps.isAvailable);
            Assert.Equal(new[] { "Netflix", "Plex" }, a.Apps.Apps.Select(x => x.Name));
            Assert.Equal(2, a.Apps.Changes);
            Assert.False(b.Apps.isAvailable);
        }
    }
}
