namespace CalvaVan.IM.UI
{
	/// <summary>
	/// How messages are shown in a chat window.
	/// </summary>
	public enum ChatStyle
	{
		Clear,
		Precise
	}
}
