/*
 * Adds a toggle button to the main toolbar that opens the smiley grid for the contact on the
 * selected tab, and closes it on a second press. _isShown and _smilesForm track the open grid.
 * Closing it by button, lost focus or tab change ends in frm_Closed, which clears that state,
 * unpushes the button and moves the caret to the end of the contact's text. Pressing the button
 * records the input panel's state and disables the panel, and each close path restores the
 * recorded state. Start must run first to build the button and attach the handlers.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

using mChat.Core;
using mChat.Interface;
using mChat.Controls;

using Microsoft.WindowsCE.Forms;

namespace mChat.Plugins.Smiles
{
	public class SmilesPlugin : mChatPlugin
	{
		[DllImport("coredll.dll")]
		private static extern bool SipShowIM(int dwFlag);

		private bool _isShown = false;
		private SmilesForm _smilesForm = null;
		private gsToolBarButton _toolBarButton = null;
		private gsForm _mainForm = null;
		private InputPanel _iPanel = null;
		private bool _wasSIPEnabled = false;

		private bool _firstrun = true;

		public SmilesPlugin()
		{
		}


		/// <summary>
		/// Chooses the VGA icon when the settings ask for it and registers it under the key Start
		/// reads for the button image, so this must run before that lookup.
		/// </summary>
		private void LoadImages()
		{
			System.Reflection.Assembly _asm = System.Reflection.Assembly.GetExecutingAssembly();
			string suffix = ConfigParser.Instance.settings_vgamode ? "_vga" : "";
			System.Drawing.Icon icoToolBarSmile = new Icon(_asm.GetManifestResourceStream("mChat.Plugins.SelectSmileys.ToolbarSmile" + suffix + ".ico"));

			Global.Images.AddIcon(icoToolBarSmile,"ToolBarSmileIcon");
		}

		/// <summary>
		/// Toggles the grid: it opens only when the selected tab holds a ContactItem; otherwise an
		/// open grid is closed, and its Closed handler resets the state.
		/// </summary>
		private void ShowSmilesWindow()
		{
			try
			{
				if (!_isShown)
				{
					fenlerenTabItem tabitem = _mainForm.tabControl.Selected;

					// ContactItem? If not, the button and keyboard go back as they were.
					if (tabitem.Tag == null || tabitem.Tag.GetType() != typeof(ContactItem))
					{
						_toolBarButton.Pushed = false;
						if (_iPanel!=null) _iPanel.Enabled = _wasSIPEnabled;
						return;
					}

					ContactItem citem = tabitem.Tag as ContactItem;

					SmilesForm _frmSmiles = new SmilesForm();
					_frmSmiles.ci = citem;
					_frmSmiles.FormBorderStyle = FormBorderStyle.None;
					_frmSmiles.Left = 0;

					// Places the form so that a grid ActualHeight tall ends at the toolbar's
					// bottom edge.
					_frmSmiles.Top = Global.MainToolBar.Bounds.Bottom - _frmSmiles.ActualHeight;

					// Closed resets the plugin state; losing focus closes the grid.
					_frmSmiles.Closed += new EventHandler(frm_Closed);
					_frmSmiles.LostFocus +=new EventHandler(frm_LostFocus);
								
					_frmSmiles.Show();
					_frmSmiles.BringToFront();
					
					_isShown = true;
					_smilesForm = _frmSmiles;
				}
				else
					if (_smilesForm != null) _smilesForm.Close();
			}
			catch(Exception e)
			{
				MessageBox.Show(e.Message);
			}
		}

		/// <summary>
		/// Closing here raises Closed, so frm_Closed also runs and restores the panel a second
		/// time.
		/// </summary>
		private void frm_LostFocus(object sender, EventArgs e)
		{
			if (_smilesForm!=null)
				_smilesForm.Close();

			if (_iPanel!=null) _iPanel.Enabled = _wasSIPEnabled;

		}

		private void frm_Closed(object sender, EventArgs e)
		{
			_isShown = false;
			_smilesForm = null;
			_toolBarButton.Pushed = false;
			fenlerenTabItem tabitem = _mainForm.tabControl.Selected;
			ContactItem citem = tabitem.Tag as ContactItem;
			if (citem != null)
			{
				((ContactIFace)citem["interface"]).stb.Focus();
				((ContactIFace)citem["interface"]).stb.SelectionLength = 0;
				// Puts the caret before the last character, for example index 2 for "abc", or at 0
				// when the text is empty.
				if (((ContactIFace)citem["interface"]).stb.Text.Length>0)
					((ContactIFace)citem["interface"]).stb.SelectionStart = ((ContactIFace)citem["interface"]).stb.Text.Length-1;
				else
					((ContactIFace)citem["interface"]).stb.SelectionStart = 0;
			}

			if (_iPanel!=null)
				_iPanel.Enabled = _wasSIPEnabled;

		}


		/// <summary>
		/// Reacts only to the button this plugin created, matched by its function name.
		/// </summary>
		private void MainToolBar_ButtonClick(object sender, System.Windows.Forms.ToolBarButtonClickEventArgs e)
		{
			gsToolBarButton _myButton = e.Button as gsToolBarButton;
			if (_myButton!=null)
			{
				if (_myButton.FunctionName == "SOL_ToolBarSmile")
				{
					if (_iPanel!=null)
					{
						// Records the keyboard state before hiding the keyboard, so closing the
						// grid can restore it; a press that closes the grid keeps the one recorded.
						if (!_isShown) _wasSIPEnabled = _iPanel.Enabled;
						_iPanel.Enabled = false;
					}
					else
						_wasSIPEnabled = false;

					fenlerenTabItem tabitem = _mainForm.tabControl.Selected;
					ContactItem citem = tabitem.Tag as ContactItem;
	
					ShowSmilesWindow();
				}
			}
		}

		/// <summary>
		/// A tab change closes the open grid, which is bound to the previous tab's contact, and
		/// returns focus to the main form.
		/// </summary>
		private void tabControl_SelectedIndexChanged(object sender, EventArgs e)
		{
			if (_smilesForm!=null)
			{
				_smilesForm.Close();
				Global.MainForm.Focus();
			}
		}

		#region mChatPlugin Members

		public void Start()
		{
			// The MSP window has no toolbar and picks smileys itself (Edit > Smiles).
			if (Global.RunningDevice == "MSP")
				return;
			// The button and handlers are created only once, however often Start is called.
			if (_firstrun)
			{
				LoadImages();
				_toolBarButton = new gsToolBarButton();
				_toolBarButton.ButtonType = mChatToolBarButtonType.Contact;
				_toolBarButton.ImageIndex = Global.Images["ToolBarSmileIcon"];
				_toolBarButton.Style = System.Windows.Forms.ToolBarButtonStyle.ToggleButton;
				_toolBarButton.FunctionName = "SOL_ToolBarSmile";
				// Inserted at position 6, so the toolbar must already hold at least six buttons.
				Global.MainToolBar.Buttons.Insert(6,_toolBarButton);

				_mainForm = Global.MainForm as gsForm;
				_mainForm.Menu = new MainMenu();

				// May be null; each use of _iPanel checks for that.
				_iPanel = _mainForm.iPanel;
				
				Global.MainToolBar.ButtonClick += new System.Windows.Forms.ToolBarButtonClickEventHandler(MainToolBar_ButtonClick);
				_mainForm.tabControl.SelectedIndexChanged +=new SelectedHandler(tabControl_SelectedIndexChanged);
				_firstrun = false;
			}
		}

		public string Name()
		{
			return "Interface smiles";
		}

		public void Stop()
		{
		}

		#endregion

	}
}
