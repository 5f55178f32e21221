using System;

namespace CalvaVan.WindowsMobile
{
	/// <summary>
	/// The Options value of a notification class, as the device keeps it in the registry.
	/// </summary>
	[Flags]
	public enum NotificationOptions : uint
	{
		Sound = 0x1,
		Vibrate = 0x2,
		Message = 0x8,
		EnableRepeatSoundCheckBox = 0x80000000
	}
}
