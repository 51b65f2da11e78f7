using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Servers;
using SOLNOTEC.BaseClass;
using SOLNOTEC.License;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.SDK.Host;
using SOLNOTEC.SDK.Roku.AppLauncher;
using Xunit;
using A = Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController.ApplyConfigurationAction;

public class SdkTests
{
    /// <summary>
    /// Makes the driver as Crestron Home does: through the entry point its assembly names.
    /// </summary>
    private static ExtensionDriver load(DriverControllerCreationArgs args = null)
    {
        var type = typeof(Extension).Assembly.GetCustomAttribute<DriverEntryPointAttribute>().Type;
        return ((DriverControllerFactory) Activator.CreateInstance(type)).CreateDriverControllerInstance(args ?? new DriverControllerCreationArgs());
    }

    private static ConfigurationItemErrors apply(ExtensionDriver d, A action, string step, params (string id, DriverEntityValue value)[] values)
    {
        // Each value is widened to DriverEntityValue? because the controller takes a dictionary of
        // nullable values.
        return d.ConfigurationController.ApplyConfigurationItemValues(action, step, values.ToDictionary(v => v.id, v => (DriverEntityValue?) v.value));
    }

    [Fact]
    public void Load_offers_the_page_and_every_apply_ends_with_the_licence_error()
    {
        using (var server = new LicenseServer(Ports.Free()))
        {
            Environment.SetEnvironmentVariable(LicenseKey.cServerSetting, $"http://127.0.0.1:{server.Port}/");
            try
            {
                var args = new DriverControllerCreationArgs();
                using (var d = load(args))
                {
                    // The factory fills the definition into the args it was given: three items,
                    // with 8060 as the only non-empty default.
                    Assert.Equal(new[] { "deviceIPAddress= (Device IP Address)", "devicePort=8060 (Device Port)", "licenseKey= (License Key)" },
                                 args.Definition.Items.Select(i => $"{i.Id}={i.DefaultValue} ({i.Label})"));
                    Assert.False(((CPLLCSDKExtension) d).isLicenseManager);

                    // The key is asked when first applied and when it changes; Validate keeps no value.
                    foreach (var (action, key, asked) in new[] { (A.Initialize, "", 1), (A.Edit, "abc", 2), (A.Edit, "abc", 2), (A.Validate, "xyz", 2) })
                    {
                        // Whatever the action, the reply holds exactly one error, on licenseKey.
                        Assert.Equal("licenseKey", Assert.Single(apply(d, action, "deviceSettings", ("licenseKey", key))).Key);
                        // Trace of the counts: Initialize with an empty key asks (1), Edit to abc
                        // asks (2), and both the repeated abc and Validate with xyz leave it at 2.
                        Assert.Equal(asked, server.Requests.Count);
                    }

                    Assert.Contains("key=abc", server.Requests.Last());
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable(LicenseKey.cServerSetting, null);
            }
        }
    }

    [Fact]
    public void Initialize_or_an_Edit_of_deviceSettings_links_the_player_at_its_address()
    {
        var error = Console.Error;
        var log = new StringWriter();
        Console.SetError(TextWriter.Synchronized(log));
        try
        {
            using (var p = RokuTests.player())
            using (var q = RokuTests.player())
            using (var d = load())
            {
                apply(d, A.Initialize, "deviceSettings", ("deviceIPAddress", " "));
                apply(d, A.Initialize, "deviceSettings", ("deviceIPAddress", "no host!"));
                Assert.True(SupportTests.waitFor(() => log.ToString().Contains("Invalid IP: no host!"), 5));
                // The blank address logs no Invalid IP line, so exactly one line, the one from "no
                // host!", carries it.
                Assert.Single(log.ToString().Split('\n'), l => l.Contains("Invalid IP"));

                // An address and a port applied on deviceSettings start a link: device-info, then
                // apps.
                apply(d, A.Edit, "deviceSettings", ("deviceIPAddress", "127.0.0.1"), ("devicePort", p.Port));
                Assert.True(SupportTests.waitFor(() => p.Requests.Count == 2, 5));
                Assert.Equal(new[] { "GET /query/device-info", "GET /query/apps" }, p.Requests);

                // Another step does not link; another port on deviceSettings does.
                apply(d, A.Edit, "display", ("devicePort", q.Port));
                // The pause gives a link on the display step time to show up if one were started.
                Thread.Sleep(300);
                Assert.Empty(q.Requests);
                apply(d, A.Edit, "deviceSettings", ("devicePort", q.Port));
                Assert.True(SupportTests.waitFor(() => q.Requests.Count == 2, 5));
            }
        }
        finally
        {
            Console.SetError(error);
        }
    }

    /// <summary>
    /// Subclass that schedules one link attempt from its constructor; the attempt counts itself and
    /// then calls linkDone.
    /// </summary>
    private class Linking : CPLLCSDKExtension
    {
        public int attempts;

        public Linking() : base(new DriverControllerCreationArgs(), null, new SOLNOTECBaseDevice(), new CPLLCSDKDeviceSettings(), "linking")
        {
            linkAgain(() => { attempts++; linkDone(); });
        }

        /// <summary>
        /// Calling linkDone before the scheduled attempt runs keeps that attempt from running, as
        /// linking[1] shows.
        /// </summary>
        public void done() => linkDone();
    }

    [Fact]
    public void First_poll_fills_the_buttons_a_press_launches_its_app_and_Dispose_takes_all_back()
    {
        using (var p = RokuTests.player())
        using (var q = RokuTests.player())
        {
            // Pending link attempts of a subclass: one left to run, one done and one disposed at once.
            var linking = new[] { new Linking(), new Linking(), new Linking() };
            linking[1].done();
            linking[2].Dispose();

            // A driver disposed after linking polls no more.
            using (var gone = load())
            {
                // gone links to q and is then disposed; q's count is checked again after the long
                // wait below.
                apply(gone, A.Initialize, "deviceSettings", ("deviceIPAddress", "127.0.0.1"), ("devicePort", q.Port));
                Assert.True(SupportTests.waitFor(() => q.Requests.Count == 2, 5));
            }

            var d = load();
            var raised = new List<string>();
            d.EventRaised += e => raised.Add(e.Id);
            apply(d, A.Initialize, "deviceSettings", ("deviceIPAddress", "127.0.0.1"), ("devicePort", p.Port));
            Thread.Sleep(1000);
            // A second in, no scheduled attempt has run. The wait below allows up to 75 seconds
            // for the first poll to publish two app actions and for the pending attempt to run
            // once.
            Assert.Equal(0, linking[0].attempts);
            Assert.True(SupportTests.waitFor(() => d.Actions.Count == 2 && linking[0].attempts == 1, 75));
            // Only the attempt that was neither done nor disposed ran, and q got no further
            // request.
            Assert.Equal(new[] { 1, 0, 0 }, linking.Select(l => l.attempts));
            Assert.Equal(2, q.Requests.Count);

            // Two buttons take app names and are visible (1); the third is blank and hidden (0).
            Assert.Equal(new[] { "Netflix 1", "HDMI 1 1", " 0" }, Enumerable.Range(0, 3).Select(n => $"{d.Properties[$"Button{n}.Text"]} {d.Properties[$"Button{n}.Visible"]}"));
            Assert.Equal(1, d.Properties["List0.Available"].Number);

            d.Commands["Button1.Press"]();
            Assert.True(SupportTests.waitFor(() => p.Requests.Contains("POST /launch/12"), 5));
            d.Actions["App Launcher.11"].Handler();
            Assert.True(SupportTests.waitFor(() => p.Requests.Contains("POST /launch/11"), 5));
            d.Commands["Button2.Press"]();
            // Each launch raises an event with its action's id, App Launcher plus the app id; the
            // blank Button2 raises none.
            Assert.Equal(new[] { "App Launcher.12", "App Launcher.11" }, raised);

            d.Dispose();
            // Dispose removes everything the driver published.
            Assert.Empty(d.Properties);
            Assert.Empty(d.Commands);
            Assert.Empty(d.Actions);
            Assert.Empty(d.Events);
            linking[0].Dispose();
            linking[1].Dispose();
        }
    }

    [Fact]
    public void The_hosts_debug_switch_turns_the_drivers_logging_on()
    {
        var output = Console.Out;
        foreach (var on in new[] { false, true })
        {
            var log = new StringWriter();
            Console.SetOut(TextWriter.Synchronized(log));
            try
            {
                var args = new DriverControllerCreationArgs();
                // The test runs once with debug off and once on; only the second run logs the
                // Validate line.
                args.Logger.DebugEnabled = on;
                using (var d = load(args))
                {
                    apply(d, A.Validate, "deviceSettings");
                }
            }
            finally
            {
                Console.SetOut(output);
            }

            Assert.Equal(on, log.ToString().Contains("applyConfiguration: action=Validate"));
        }
    }

    [Fact]
    public void Interlock_selects_by_setMode_and_by_press_and_ignores_presses_past_its_items()
    {
        using (var d = load())
        {
            var said = new List<string>();
            var pressed = new List<int>();
            // Three interlock buttons for two items. Their names begin at Button100, so Button102
            // has no item.
            var list = new CPLLCSDKDeviceListInterlock((ICPLLCOwner) d, new SOLNOTECListButtonsDevice { Name = "Amp", onConsole = said.Add }, "Modes", 3) { hasKeys = true, onButtonPressed = pressed.Add };
            list.establishProperties();
            list.Link();
            // Each item is an array of texts whose id sits at the same index in the second array:
            // Movie is m1, Music is m2.
            list.setItems(new[] { new[] { "Movie" }, new[] { "Music" } }, new[] { "m1", "m2" });
            list.RetrieveAttributes();
            list.establishActions();
            list.establishEvents();
            Assert.Equal("", list.Current);

            // Joins the Selected values of the three buttons into a string such as 010.
            Func<string> selected = () => string.Concat(Enumerable.Range(100, 3).Select(n => d.Properties[$"Button{n}.Selected"]));
            list.setMode("m2");
            Assert.Equal(("m2", "010"), (list.Current, selected()));
            // An id that matches no item clears Current and every Selected.
            list.setMode("none");
            Assert.Equal(("", "000"), (list.Current, selected()));

            d.Commands["Button100.Press"]();
            Assert.Equal(("m1", "100"), (list.Current, selected()));
            // The action selects like a press and also reaches onButtonPressed, giving index 1
            // after the press's 0.
            d.Actions["Modes.m2"].Handler();
            Assert.Equal("m2", list.Current);
            d.Commands["Button102.Press"]();

            // setMode calls add nothing to pressed, and the press past the items adds nothing
            // either.
            Assert.Equal(new[] { 0, 1 }, pressed);
            Assert.Equal(new[] { "SOLNOTECListButtonsDevice.setPress(0, \"Movie\")", "SOLNOTECListButtonsDevice.setPress(1, \"Music\")" }, said);
        }
    }
}
