/*
 * Holds account and interface settings; both are created up front because loading a DeepSave
 * property fills the existing object.
 */
namespace CalvaVan.IM.UI
{
	/// <summary>
	/// Stores settings for calvavan IM
	/// </summary>
	internal class NHSettings
	{
		public NHSettings()
		{
			Account = new AccountSettings();
			Interface = new InterfaceSettings();
		}

		[CalvaVan.Serialization.SimpleSerializer.DeepSave]
		public AccountSettings Account { get; set; }

		[CalvaVan.Serialization.SimpleSerializer.DeepSave]
		public InterfaceSettings Interface { get; set; }
	}

}
