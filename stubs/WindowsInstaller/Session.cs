// Stand-in for Windows Installer (WiX DTF's Microsoft.Deployment.WindowsInstaller, not this product's code):
// the installer session a custom action works on: its properties and its log.
using System;
using System.Collections.Generic;

namespace Microsoft.Deployment.WindowsInstaller
{
	public class Session
	{
		private readonly SortedDictionary<string, string> properties = new SortedDictionary<string, string>(StringComparer.Ordinal);
		private readonly List<string> log = new List<string>();

		// One NAME=value text a property, as the runner takes them from its command line
		// (a deferred action's data is the property CustomActionData).
		public Session(params string[] nameValuePairs)
		{
			foreach (string pair in nameValuePairs)
			{
				int equals = pair.IndexOf('=');
				if (equals <= 0)
				{
					throw new ArgumentException("A property is given as NAME=value: " + pair);
				}
				this[pair.Substring(0, equals)] = pair.Substring(equals + 1);
			}
		}

		// As in Windows Installer: a property never set reads as "", and setting "" or null removes it.
		public string this[string property]
		{
			get
			{
				string value;
				return properties.TryGetValue(property, out value) ? value : string.Empty;
			}
			set
			{
				if (string.IsNullOrEmpty(value))
				{
					properties.Remove(property);
				}
				else
				{
					properties[property] = value;
				}
			}
		}

		public CustomActionData CustomActionData => new CustomActionData(this["CustomActionData"]);

		public void Log(string msg)
		{
			log.Add(msg);
		}

		// What the runner prints after the action.
		public IEnumerable<KeyValuePair<string, string>> Properties => properties;

		public IList<string> LogLines => log.AsReadOnly();
	}
}
