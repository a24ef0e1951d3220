namespace OpenNETCF.Diagnostics
{
	/// <summary>
	/// Window Display State
	/// </summary>
	/// <remarks>
	/// Values are the same as used in the Win32 API
	/// </remarks>
	public enum ProcessWindowStyle
	{
		/// <summary>
		/// Hidden is 0, so a default-initialised value means Hidden, not Normal.
		/// </summary>
		Normal = 1,		Hidden = 0,
		Minimized = 2,	Maximized = 3,
	}
}
