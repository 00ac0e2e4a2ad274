// Stand-in for the msiexec host (Windows Installer, not this product's code): loads a custom-action assembly,
// makes a Session from NAME=value arguments (CustomActionData=... for a deferred action), calls the named
// [CustomAction] method and prints its ActionResult, the session's properties and the session's log.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Microsoft.Deployment.WindowsInstaller.Runner
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			if (args.Length < 2)
			{
				Console.Error.WriteLine("usage: CustomActionRunner <custom-action assembly> <custom action or Class.Action> [NAME=value ...]");
				return 2;
			}

			Assembly assembly = Assembly.LoadFrom(Path.GetFullPath(args[0]));
			string name = args[1];
			List<MethodInfo> found = assembly.GetTypes()
				.SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.Static))
				.Where(m => m.IsDefined(typeof(CustomActionAttribute), false))
				.Where(m => m.Name == name || m.DeclaringType.FullName + "." + m.Name == name)
				.ToList();
			if (found.Count != 1)
			{
				Console.Error.WriteLine(found.Count == 0
					? "No [CustomAction] named " + name + " in " + args[0]
					: "Several custom actions are named " + name + ": " + string.Join(", ", found.Select(m => m.DeclaringType.FullName + "." + m.Name)));
				return 2;
			}

			MethodInfo action = found[0];
			Session session = new Session(args.Skip(2).ToArray());
			ActionResult result;
			try
			{
				result = (ActionResult)action.Invoke(null, new object[] { session });
			}
			catch (TargetInvocationException e)
			{
				// Windows Installer fails the action when it throws, and logs the exception.
				session.Log("Exception thrown by custom action " + name + ": " + e.InnerException);
				result = ActionResult.Failure;
			}

			Console.WriteLine("Custom action " + action.DeclaringType.FullName + "." + action.Name + " returned " + result);
			Console.WriteLine("Properties:");
			foreach (KeyValuePair<string, string> property in session.Properties)
			{
				Console.WriteLine("  " + property.Key + "=" + property.Value);
			}
			Console.WriteLine("Log:");
			foreach (string line in session.LogLines)
			{
				Console.WriteLine("  " + line);
			}
			return result == ActionResult.Success ? 0 : 1;
		}
	}
}
