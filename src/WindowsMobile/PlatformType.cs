namespace CalvaVan.WindowsMobile
{
	/// <summary>
	/// The kind of device, after the platform type string of SystemParametersInfo.
	/// </summary>
	public enum PlatformType
	{
		/// <summary>Not a Windows CE device.</summary>
		Desktop,
		/// <summary>A Windows CE device other than a Pocket PC or a Smartphone.</summary>
		HPC,
		PocketPC,
		SmartPhone
	}
}
