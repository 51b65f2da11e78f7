// Does Crestron Home's part for the driver: dotnet run --project example -- <ip> <port> [app]
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;

public static class Program
{
    /// <summary>
    /// Returns 2 when fewer than two arguments are given or the port does not parse as a long;
    /// otherwise it returns 0 after disposing the driver.
    /// </summary>
    public static int Main(string[] argv)
    {
        if (argv.Length < 2 || !long.TryParse(argv[1], out var port))
        {
            Console.Error.WriteLine("usage: <ip> <port> [app]");
            return 2;
        }

        // The entry point that the driver's assembly names.
        var assembly = Assembly.Load("SOLNOTEC.SDK.Roku.AppLauncher");
        // The factory is created from the type named by the assembly's DriverEntryPointAttribute,
        // and the printed page items are those on args.Definition after the driver is created.
        var factory = (DriverControllerFactory) Activator.CreateInstance(assembly.GetCustomAttribute<DriverEntryPointAttribute>().Type);
        var args = new DriverControllerCreationArgs();
        var driver = factory.CreateDriverControllerInstance(args);
        driver.EventRaised += e => Console.WriteLine($"event raised: {e.Id} ({e.Label})");

        foreach (var item in args.Definition.Items)
        {
            Console.WriteLine($"page item: {item.Id} \"{item.Label}\" default \"{item.DefaultValue}\"");
        }

        var values = new Dictionary<string, DriverEntityValue?> { ["deviceIPAddress"] = argv[0], ["devicePort"] = port };
        var errors = driver.ConfigurationController.ApplyConfigurationItemValues(DataDrivenConfigurationController.ApplyConfigurationAction.Initialize, "deviceSettings", values);
        // A null result means no errors, so the empty collection makes this loop print nothing.
        foreach (var e in errors ?? new ConfigurationItemErrors())
        {
            Console.WriteLine($"error: {e.Key}: {e.Value}");
        }

        // The first poll, 60 s after linking, fills the list.
        Console.WriteLine("waiting for the buttons (up to 75 s)...");
        // Checks once a second and stops as soon as the driver has any action, or after 75 checks.
        for (var i = 0; i < 75 && driver.Actions.IsEmpty; i++)
        {
            Thread.Sleep(1000);
        }

        Console.WriteLine($"available: {driver.Properties.GetValueOrDefault("List0.Available")}");
        var shown = new List<int>();
        // Buttons are read in order from 0 while ButtonN.Visible is 1, so the first hidden one
        // ends the list; visible 0 and 1 with hidden 2 gives shown = [0, 1].
        for (var n = 0; driver.Properties.GetValueOrDefault($"Button{n}.Visible").Number == 1; n++)
        {
            shown.Add(n);
            Console.WriteLine($"button {n}: {driver.Properties[$"Button{n}.Text"]}");
        }

        // With no third argument the first shown button is chosen; with one, the first whose text
        // equals it exactly; -1 when none matches or none is shown.
        var pressed = shown.Where(n => argv.Length < 3 || driver.Properties[$"Button{n}.Text"].ToString() == argv[2]).DefaultIfEmpty(-1).First();
        Console.WriteLine($"pressing button {pressed}");
        if (pressed >= 0)
        {
            driver.Commands[$"Button{pressed}.Press"]();
            // The launch runs on the thread pool; a TV that is not on waits 2 s after its power key.
            Thread.Sleep(3000);
        }

        driver.Dispose();
        Console.WriteLine("disposed");
        return 0;
    }
}
