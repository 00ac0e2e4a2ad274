/*
 * Bit-flag stages of an install and activation run, where each stage owns one bit.
 */
using System;

namespace Dalvabex.Common.Infrastructure.InstallationTracking
{
	[Serializable]
	[Flags]
	public enum InstallationStage : short
	{
		Unknown =			0x0000,
		PreInstall =		0x0001,
		InstallingPreRequistes = 0x0002,
		WaitingForTheUser = 0x0004,
		Installing =		0x0008,
		Installed =			0x0010,
		Activating =		0x0020,
		Activated =			0x0040,
        Cancelled =         0x0080,

		/// <summary>
		/// 0x001F spans PreInstall to Installed and 0x0060 both activation stages; Cancelled
		/// (0x0080) is in neither.
		/// </summary>
		AnyInstallationStage = 0x001F,
		AnyActivationStage = 0x0060,
		AnyStage =			0x7FFF,
	}
}
