namespace CalvaVan.WindowsMobile
{
	/// <summary>
	/// The platform types on which the program takes a device-specific path.
	/// </summary>
	public static class DevicePlatform
	{
		/// <summary>
		/// The Smartphone (no touch screen): chats open at once, sounds play directly and files
		/// are chosen from a list.
		/// </summary>
		public const PlatformType SmartphonePocketPC = PlatformType.SmartPhone;
	}
}
