namespace CalvaVan.IM.UI
{
	/// <summary>
	/// The size of the chat font; each value is a percentage of the normal size.
	/// </summary>
	public enum FontSize
	{
		Small = 80,
		Normal = 100,
		Large = 125,
		ExtraLarge = 150
	}
}
