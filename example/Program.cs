/*
 * The host's part and no more: loads the driver assembly, finds its entry class through the
 * assembly attribute, creates the driver, prints its configuration steps and items, applies the
 * values given on the command line as the host replays a driver's configuration, prints the errors
 * that come back, the values the driver saves and the devices it publishes, waits, and disposes it.
 *
 *   dotnet run --project example -- ADDRESS PORT PASSPHRASE SECONDS [ITEM=VALUE ...]
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;

public static class Example
{
	public static int Main(string[] args)
	{
		if (args.Length < 4 || !long.TryParse(args[1], out long port) || !int.TryParse(args[3], out int seconds))
		{
			Console.Error.WriteLine("usage: Example ADDRESS PORT PASSPHRASE SECONDS [ITEM=VALUE ...]");
			return 2;
		}
		string directory = Path.Combine(Path.GetTempPath(), "span-example");
		Directory.CreateDirectory(directory);
		Type entryType = Assembly.Load("SpanDriver").GetCustomAttribute<DriverAssemblyEntryPointAttribute>().EntryPointType;
		DriverAssemblyEntryPoint entry = (DriverAssemblyEntryPoint)Activator.CreateInstance(entryType);
		ConfigurableDriverEntity root = entry.CreateDriverControllerInstance(new DriverControllerCreationArgs { DriverDataDirectoryPath = directory }, new DriverImplementationResources { InitLogger = new DriverLogger() });
		DataDrivenConfigurationController controller = root.ConfigurationController;

		ConfigurationStepsDefinition definition = controller.Args.Definition;
		for (string step = definition.FirstStep; step != null; step = definition.Steps.FirstOrDefault(s => s.StepId == step)?.NextStep)
		{
			Console.WriteLine("step " + step);
			foreach (string id in definition.Steps.First(s => s.StepId == step).Items)
			{
				ConfigurationItemDefinition item = definition.Items.First(i => i.Id == id);
				Console.WriteLine("  item {0}: {1}{2} = '{3}'", item.Id, item.Title, item.Required ? " (required)" : "", item.CurrentValue ?? item.DefaultValue);
			}
		}

		controller.ValuesChanged += values => { foreach (var v in values) Console.WriteLine("saved {0} = '{1}'", v.Key, v.Value); };
		root.Entity.PropertiesChanged += changes => { foreach (var c in changes) Console.WriteLine("published {0}{1}", c.Key, Entries(c.Value)); };

		Dictionary<string, DriverEntityValue?> values = new Dictionary<string, DriverEntityValue?>
		{
			["ipaddress"] = new DriverEntityValue(args[0]),
			["ip-port"] = new DriverEntityValue(port),
			["span-link"] = new DriverEntityValue(args[2]),
		};
		foreach (string pair in args.Skip(4))
		{
			int at = pair.IndexOf('=');
			string text = pair.Substring(at + 1);
			values[pair.Substring(0, at)] = long.TryParse(text, out long number) ? new DriverEntityValue(number) : bool.TryParse(text, out bool flag) ? new DriverEntityValue(flag) : new DriverEntityValue(text);
		}
		ConfigurationItemErrors errors = controller.ApplyValues(DataDrivenConfigurationController.ApplyConfigurationAction.Apply, null, values);
		Console.WriteLine(errors == null ? "applied: no errors" : "applied: " + string.Join("; ", errors.ErrorsByItemId.Select(e => e.Key + ": " + e.Value)));

		Thread.Sleep(seconds * 1000);
		foreach (var update in root.Entity.SubControllerUpdates)
		{
			foreach (ConfigurableDriverEntity child in update.Key) Console.WriteLine("child added {0} ({1})", child.ControllerId, child.Entity.GetType().Name);
			foreach (string id in update.Value) Console.WriteLine("child removed " + id);
		}
		root.Entity.Dispose();
		Console.WriteLine("disposed");
		return 0;
	}

	// A dictionary property, as the host reads it: each entry with its public properties.
	private static string Entries(DriverEntityValue? value)
	{
		if (value == null || !value.Value.TryGetValue(out IDictionary entries)) return " = " + value;
		if (entries.Count == 0) return " (no devices)";
		return string.Concat(entries.Keys.Cast<object>().Select(k => "\n  " + k + ": " + string.Join(", ",
			entries[k].GetType().GetProperties().Select(p => p.Name + "=" + p.GetValue(entries[k])))));
	}
}
