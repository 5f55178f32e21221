// Stands in for agsXMPP (the XMPP library): stanza types. Negative members mean "no attribute".
namespace agsXMPP.protocol.client
{
	/// <summary>
	/// ErrorType here holds only cancel; RFC 6120 also defines continue, modify, auth and wait.
	/// </summary>
	public enum MessageType
	{
		normal = -1,
		error,
		chat,
		groupchat,
		headline
	}

	public enum PresenceType
	{
		available = -1,
		subscribe,
		subscribed,
		unsubscribe,
		unsubscribed,
		unavailable,
		invisible,
		error,
		probe
	}

	public enum IqType
	{
		get,
		set,
		result,
		error
	}

	public enum ShowType
	{
		NONE = -1,
		away,
		chat,
		dnd,
		xa
	}

	public enum ErrorType
	{
		cancel
	}

	public enum ErrorCondition
	{
		UndefinedCondition = -1,
		BadRequest,
		Conflict,
		FeatureNotImplemented,
		Forbidden,
		Gone,
		InternalServerError,
		ItemNotFound,
		JidMalformed,
		NotAcceptable,
		NotAllowed,
		NotAuthorized,
		PaymentRequired,
		RecipientUnavailable,
		Redirect,
		RegistrationRequired,
		RemoteServerNotFound,
		RemoteServerTimeout,
		ResourceConstraint,
		ServiceUnavailable,
		SubscriptionRequired,
		UnexpectedRequest
	}
}
