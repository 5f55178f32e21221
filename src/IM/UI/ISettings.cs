namespace CalvaVan.IM.UI
{
	/// <summary>
	/// A settings object that OptionsForm can edit.
	/// </summary>
	public interface ISettings
	{
		/// <summary>
		/// Gets whether the settings may be saved.
		/// </summary>
		bool IsValid { get; }
	}
}
