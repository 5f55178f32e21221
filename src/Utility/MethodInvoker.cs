namespace CalvaVan.Utility
{
	/// <summary>
	/// A method without parameters or result, for Invoke and BeginInvoke.
	/// </summary>
	public delegate void MethodInvoker();
}
