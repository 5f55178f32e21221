namespace CalvaVan.WindowsMobile
{
	/// <summary>
	/// The soft keys of a notification; the value is the key index sent back by the shell.
	/// </summary>
	public enum SoftKey
	{
		Left = 0,
		Right = 1
	}
}
