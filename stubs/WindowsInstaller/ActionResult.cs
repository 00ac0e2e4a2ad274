// Stand-in for Windows Installer (WiX DTF's Microsoft.Deployment.WindowsInstaller, not this product's code):
// what a custom action hands back to the installer.
namespace Microsoft.Deployment.WindowsInstaller
{
	public enum ActionResult
	{
		Success,
		Failure
	}
}
