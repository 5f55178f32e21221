// Stands in for agsXMPP (the XMPP library): chat states (XEP-0085); see Message.Chatstate.
namespace agsXMPP.protocol.extensions.chatstates
{
	public enum Chatstate
	{
		None = -1,
		active,
		inactive,
		composing,
		gone,
		paused
	}
}
