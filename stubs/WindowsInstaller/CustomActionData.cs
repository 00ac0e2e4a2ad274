// Stand-in for Windows Installer (WiX DTF's Microsoft.Deployment.WindowsInstaller, not this product's code):
// the data a deferred custom action gets, written as K=v;K=v with ";;" standing for a ";" inside a value.
using System.Collections.Generic;
using System.Text;

namespace Microsoft.Deployment.WindowsInstaller
{
	public sealed class CustomActionData
	{
		private readonly Dictionary<string, string> data = new Dictionary<string, string>();

		public CustomActionData(string keyValueList)
		{
			StringBuilder pair = new StringBuilder();
			string text = keyValueList ?? string.Empty;
			for (int i = 0; i <= text.Length; i++)
			{
				if (i < text.Length && text[i] == ';' && i + 1 < text.Length && text[i + 1] == ';')
				{
					pair.Append(';');
					i++;
				}
				else if (i == text.Length || text[i] == ';')
				{
					Add(pair.ToString());
					pair.Clear();
				}
				else
				{
					pair.Append(text[i]);
				}
			}
		}

		private void Add(string pair)
		{
			if (pair.Length == 0)
			{
				return;
			}
			int equals = pair.IndexOf('=');
			if (equals < 0)
			{
				data[pair] = string.Empty;
			}
			else
			{
				data[pair.Substring(0, equals)] = pair.Substring(equals + 1);
			}
		}

		// A key that is not there throws KeyNotFoundException, as a dictionary does.
		public string this[string key] => data[key];

		public int Count => data.Count;

		public bool ContainsKey(string key) => data.ContainsKey(key);
	}
}
