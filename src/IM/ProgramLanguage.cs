namespace CalvaVan.IM
{
	/// <summary>
	/// The languages of the user interface, named in their own language.
	/// </summary>
	public enum ProgramLanguage
	{
		English,
		Русский,
		中文
	}
}
