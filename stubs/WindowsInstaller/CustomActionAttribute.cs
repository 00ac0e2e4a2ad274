// Stand-in for Windows Installer (WiX DTF's Microsoft.Deployment.WindowsInstaller, not this product's code):
// marks a method that the installer (here the runner) may call as a custom action.
using System;

namespace Microsoft.Deployment.WindowsInstaller
{
	[AttributeUsage(AttributeTargets.Method)]
	public sealed class CustomActionAttribute : Attribute
	{
	}
}
