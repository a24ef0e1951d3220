using System.Drawing;
using System.Windows.Forms;
using mChat.Core;

namespace mChat.Controls
{
	public delegate void SelectedHandler(object sender, System.EventArgs e);

	/// <summary>
	/// The main window of an interface: a device-sized form (240x320 client area) that is the
	/// program's Global.MainForm from the moment it is made, so plugins started while the
	/// interface builds itself can reach it.
	/// </summary>
	public abstract class fenlerenMainForm : Form
	{
		public fenlerenMainForm()
		{
			ClientSize = new Size(240, 320);
			FormBorderStyle = FormBorderStyle.FixedSingle;
			MaximizeBox = false;
			KeyPreview = false;
			Global.MainForm = this;
			Global.MainToolBar = new ToolBar();
		}

		/// <summary>The device's soft keyboard.</summary>
		public Microsoft.WindowsCE.Forms.InputPanel iPanel = new Microsoft.WindowsCE.Forms.InputPanel();

		/// <summary>The contact of the selected list row or chat tab, or null.</summary>
		public abstract ContactItem CurrentContact { get; }

		/// <summary>Adds a screen for a plugin and returns the control to build it on.</summary>
		public abstract Control CreateUserArea(string areaname);

		public abstract ComboBox GetSelectComboBox();

		public abstract TextBox GetSelectTextBox();
	}

	/// <summary>A chat input box.</summary>
	public class GSTextBox : TextBox
	{
	}

	/// <summary>A strip of square icons, ImageSize pixels each.</summary>
	public class fenlerenBitmap
	{
		public Bitmap ImageData;
		public int ImageSize = 16;
	}

	/// <summary>
	/// Rows a plugin adds to the settings tree, in ConfigView's form
	/// section|key|langKey|width|type|default[|choice...], under the section name.
	/// </summary>
	public class fenlerenViewTreeSettings_Section
	{
		public string name = string.Empty;
		public string[] value = new string[0];
	}
}
