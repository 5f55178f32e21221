// Stands in for agsXMPP (the XMPP library): the base of the XML tree.
using System.Collections.ObjectModel;

namespace agsXMPP.Xml.Dom
{
	/// <summary>
	/// A node of the tree. Elements keep their text in Value and their child elements in ChildNodes.
	/// </summary>
	public abstract class Node
	{
		private NodeList m_childNodes;

		protected Node()
		{
			m_childNodes = new NodeList(this);
		}

		public Node Parent { get; internal set; }

		public NodeList ChildNodes
		{
			get { return m_childNodes; }
		}

		public virtual string Value { get; set; }

		public void AddChild(Node e)
		{
			m_childNodes.Add(e);
		}

		public void RemoveAllChildNodes()
		{
			m_childNodes.Clear();
		}

		/// <summary>Removes this node from its parent.</summary>
		public void Remove()
		{
			if (Parent != null) {
				Parent.ChildNodes.Remove(this);
			}
		}
	}

	public class NodeList : Collection<Node>
	{
		private Node m_owner;

		internal NodeList(Node owner)
		{
			m_owner = owner;
		}

		protected override void InsertItem(int index, Node item)
		{
			if (item.Parent != null) {
				item.Remove();
				if (index > Count) {
					index = Count;
				}
			}
			item.Parent = m_owner;
			base.InsertItem(index, item);
		}

		protected override void RemoveItem(int index)
		{
			this[index].Parent = null;
			base.RemoveItem(index);
		}

		protected override void ClearItems()
		{
			foreach (Node n in this) {
				n.Parent = null;
			}
			base.ClearItems();
		}
	}

	public class ElementList : System.Collections.Generic.List<Element>
	{
	}
}
