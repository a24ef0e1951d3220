// Stand-in for OpenNETCF.Windows.Forms.SystemInformationEx (OpenNETCF Smart Device Framework):
// the scroll bar sizes, handed on to System.Windows.Forms.SystemInformation.
namespace OpenNETCF.Windows.Forms
{
	public static class SystemInformationEx
	{
		/// <summary>
		/// Width of a vertical scroll bar in pixels.
		/// </summary>
		public static int VerticalScrollBarWidth
		{
			get { return System.Windows.Forms.SystemInformation.VerticalScrollBarWidth; }
		}

		/// <summary>
		/// Height of a horizontal scroll bar in pixels.
		/// </summary>
		public static int HorizontalScrollBarHeight
		{
			get { return System.Windows.Forms.SystemInformation.HorizontalScrollBarHeight; }
		}
	}
}
