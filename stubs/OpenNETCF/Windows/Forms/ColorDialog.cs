// Stand-in for OpenNETCF.Windows.Forms.ColorDialog (OpenNETCF Smart Device Framework): the colour
// picker, handed on to System.Windows.Forms.ColorDialog.
using System.Drawing;
using System.Windows.Forms;

namespace OpenNETCF.Windows.Forms
{
	public class ColorDialog : System.IDisposable
	{
		private System.Windows.Forms.ColorDialog dialog = new System.Windows.Forms.ColorDialog();

		/// <summary>
		/// The colour shown when the dialog opens, and the one picked after it returns OK.
		/// </summary>
		public Color Color
		{
			get { return dialog.Color; }
			set { dialog.Color = value; }
		}

		public DialogResult ShowDialog()
		{
			return dialog.ShowDialog();
		}

		public void Dispose()
		{
			dialog.Dispose();
		}
	}
}
