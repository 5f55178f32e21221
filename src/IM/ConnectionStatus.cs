namespace CalvaVan.IM
{
	/// <summary>
	/// The stages of a JabberConnection. Network, Connecting and LoggingIn count as connecting.
	/// </summary>
	public enum ConnectionStatus
	{
		Offline,
		Network,
		Connecting,
		LoggingIn,
		Online
	}
}
