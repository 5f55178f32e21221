// Stands in for agsXMPP (the XMPP library): ad-hoc commands (XEP-0050).
using agsXMPP.Xml.Dom;
using agsXMPP.protocol.x.data;

namespace agsXMPP.protocol.extensions.commands
{
	/// <summary>
	/// Note exposes only its text here; XEP-0050 notes also carry a type: info, warn or error.
	/// </summary>
	public enum Action
	{
		NONE = -1,
		cancel,
		execute,
		complete,
		next,
		prev
	}

	public enum Status
	{
		NONE = -1,
		executing,
		completed,
		canceled
	}

	public class Command : Element
	{
		public Command()
		{
			TagName = "command";
			Namespace = Uri.COMMANDS;
		}

		public Command(string node) : this()
		{
			Node = node;
		}

		public string Node
		{
			get { return GetAttribute("node"); }
			set { SetAttribute("node", value); }
		}

		public Action Action
		{
			get { return (Action)GetAttributeEnum("action", typeof(Action)); }
			set { SetAttributeEnum("action", value); }
		}

		public Status Status
		{
			get { return (Status)GetAttributeEnum("status", typeof(Status)); }
			set { SetAttributeEnum("status", value); }
		}

		public Note Note
		{
			get { return SelectSingleElement(typeof(Note)) as Note; }
		}

		public Data Data
		{
			get { return SelectSingleElement(typeof(Data)) as Data; }
		}
	}

	/// <summary>A note; its text is Value.</summary>
	public class Note : Element
	{
		public Note()
		{
			TagName = "note";
			Namespace = Uri.COMMANDS;
		}
	}
}
