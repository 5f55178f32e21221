namespace CalvaVan.WindowsMobile
{
	/// <summary>
	/// Notification codes the shell sends in NMSHN.code (SHNN_FIRST is -1000).
	/// </summary>
	internal enum SHNN
	{
		LINKSEL = -1000,
		DISMISS = -1001,
		SHOW = -1002,
		NAVPREV = -1003,
		NAVNEXT = -1004
	}
}
