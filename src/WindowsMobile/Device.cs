using System;
using System.Runtime.InteropServices;
using System.Text;

namespace CalvaVan.WindowsMobile
{
	/// <summary>
	/// The device the program runs on, as coredll reports it.
	/// </summary>
	public static class Device
	{
		private const uint SPI_GETPLATFORMTYPE = 257;

		[DllImport("coredll.dll", CharSet = CharSet.Unicode)]
		private static extern int SystemParametersInfo(uint uiAction, uint uiParam, StringBuilder pvParam, uint fWinIni);

		[DllImport("coredll.dll", EntryPoint = "SystemIdleTimerReset")]
		private static extern void NativeSystemIdleTimerReset();

		private static PlatformType? m_platformType;

		/// <summary>
		/// Desktop where there is no coredll, that is, off a Windows CE device; HPC for a Windows CE
		/// device that is neither a Pocket PC nor a Smartphone.
		/// </summary>
		public static PlatformType PlatformType
		{
			get
			{
				if (m_platformType == null)
					m_platformType = GetPlatformType();
				return m_platformType.Value;
			}
		}

		private static PlatformType GetPlatformType()
		{
			StringBuilder type = new StringBuilder(64);
			try
			{
				if (SystemParametersInfo(SPI_GETPLATFORMTYPE, (uint)type.Capacity * 2, type, 0) == 0)
					return PlatformType.HPC;
			}
			catch (DllNotFoundException)
			{
				return PlatformType.Desktop;
			}
			switch (type.ToString())
			{
				case "PocketPC":
					return PlatformType.PocketPC;
				case "SmartPhone":
					return PlatformType.SmartPhone;
				default:
					return PlatformType.HPC;
			}
		}

		/// <summary>
		/// Keeps the device from going to standby; does nothing off a device.
		/// </summary>
		public static void SystemIdleTimerReset()
		{
			if (PlatformType != PlatformType.Desktop)
				NativeSystemIdleTimerReset();
		}
	}
}
