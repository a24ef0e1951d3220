// Stand-in for Microsoft.WindowsCE.Forms.InputPanel (.NET Compact Framework): the device's soft
// keyboard (SIP). A desktop has a real keyboard and no soft one, so only the state is kept.
namespace Microsoft.WindowsCE.Forms
{
	public class InputPanel
	{
		private bool enabled;

		public InputPanel()
		{
		}

		/// <summary>
		/// Whether the soft keyboard is shown. Starts hidden.
		/// </summary>
		public bool Enabled
		{
			get { return enabled; }
			set { enabled = value; }
		}
	}
}
