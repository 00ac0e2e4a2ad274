/*
 * A serializable set of settable operating system fields. MethodLogging fills some of them from
 * Environment.OSVersion and passes the object with each failure it submits through
 * InstallationTracker.SubmitInstallationLog.
 */
using System;

namespace Dalvabex.Common.Infrastructure.InstallationTracking
{
	[Serializable]
	public class TrackingOSVersionInfo
	{
		public string Platform { get; set; }
		public string Name { get; set; }
		public string NameFromVersionInfo { get; set; }
		public string EditionFromVersionInfo { get; set; }
		public string CSDVersion { get; set; }
		public int Bits { get; set; }
		public int MajorVersionNumber { get; set; }
		public int MinorVersionNumber { get; set; }
		public int BuildVersionNumber { get; set; }
		public int PlatformId { get; set; }
		public int ServicePackMajor { get; set; }
		public int ServicePackMinor { get; set; }
		public int ProductType { get; set; }
		public int SuiteMask { get; set; }
		public int Edition { get; set; }
	}
}
