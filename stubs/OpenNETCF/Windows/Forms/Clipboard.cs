// Stand-in for OpenNETCF.Windows.Forms.Clipboard (OpenNETCF Smart Device Framework): text copy,
// handed on to System.Windows.Forms.Clipboard.
namespace OpenNETCF.Windows.Forms
{
	public static class Clipboard
	{
		/// <summary>
		/// Puts text on the clipboard. Windows Forms refuses null or empty text, so that empties the
		/// clipboard instead.
		/// </summary>
		public static void SetText(string text)
		{
			if(text == null || text.Length == 0)
			{
				System.Windows.Forms.Clipboard.Clear();
				return;
			}

			System.Windows.Forms.Clipboard.SetText(text);
		}
	}
}
