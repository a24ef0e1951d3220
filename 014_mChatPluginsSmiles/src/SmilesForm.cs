/*
 * Shows a grid of smiley icons cut from a strip bitmap of 24-pixel icons and, on a tap, appends
 * the matching text code to a contact's input box. ReCalculateSizes derives the column count, cell
 * size and row count from the main form's width. ActualHeight, OnPaint and the Resize handler call
 * it, and OnMouseUp reuses the cell size it last stored to turn a tap into a grid index. The
 * caller must set ci before the user taps, since OnMouseUp reaches the text box through it.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

using mChat.Core;

using System.Drawing.Imaging;

namespace mChat.Plugins.Smiles
{
	public class SmilesForm : System.Windows.Forms.Form
	{
		int _scLeft;
		int _scTop;
		int _scRight;
		int _scBottom;
		int _scWidth;
		int _scHeight;
		int _cols;
		int _smWidth;
		int _smHeight;
		int _rows;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;
		private System.Drawing.Bitmap _bmpSmiles = null;

		/// <summary>
		/// Contact whose "interface" entry is cast to ContactIFace to reach its stb text box;
		/// SmilesPlugin sets it before showing the form.
		/// </summary>
		public ContactItem ci = null;

		/// <summary>
		/// Pairs of text code and grid index, split on single spaces. OnMouseUp inserts the first
		/// code listed for the tapped index, and an index with no entry, such as 25, inserts
		/// nothing.
		/// </summary>
		private string[] smileys_def = ":) 0 :-) 0 =) 0 :+)) 0 :( 1 :-( 1 ;-) 2 ;) 2 ;+) 2 ;+)) 2 :-P 3 :-p 3 *JOKINGLY* 4 :'( 5 :'-( 5 *KISSED* 6 :-* 7 :-[ 8 O:-) 9 O:) 9 :-X 10 :-x 10 :-\\ 11 :-/ 11 :/ 11 :\\ 11 >:o 12 :-D 13 :D 13 :-)) 13 :)) 13 :-$ 14 =-O 15 =O 15 :-O 15 :-o 15 :-0 15 8-) 16 8) 16 [:-} 17 *TIRED* 18 :-! 19 *STOP* 20 *KISSING* 21 ]:-> 22 @}->-- 23 @= 24 *DRINK* 26".Split(' ');

		public SmilesForm()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			System.Reflection.Assembly _asm = System.Reflection.Assembly.GetExecutingAssembly();


			// The strip is loaded once from an embedded resource and released in Dispose.
			_bmpSmiles = new Bitmap(_asm.GetManifestResourceStream("mChat.Plugins.SelectSmileys.smiles_toolbar.gif"));
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
				if(_bmpSmiles != null)
				{
					_bmpSmiles.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		/// <summary>
		/// Fits as many 24-pixel columns as the width allows, spreads the leftover pixels into
		/// square cells, then rounds 28 icons up to whole rows. With a 240-pixel main form the
		/// width is 238, giving 9 columns, a cell of 24 + 22/9 = 26, and 28/9 + 1 = 4 rows.
		/// </summary>
		private void ReCalculateSizes()
		{
			_scLeft = 1;
			_scTop = 1;
			_scRight = Global.MainForm.ClientRectangle.Width-1;
			_scBottom = Global.MainForm.ClientRectangle.Width-1;
			_scWidth = _scRight-_scLeft;
			_scHeight = _scBottom-_scTop;

			_cols = (_scWidth/24);
			_smWidth = 24+(_scWidth - (_cols*24))/_cols;
			_smHeight = _smWidth;
			if ((28%_cols)>0) _rows = 28/_cols+1; else _rows = 28/_cols;

		}

		public int ActualHeight
		{
			get	
			{
				ReCalculateSizes();
				// The two extra pixels leave room for the one-pixel border on each edge; 4 rows of
				// 26 give 106.
				return _rows*_smHeight+2;
			}
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			// The grid is drawn into an off-screen bitmap so the screen receives the finished grid
			// in a single copy.
			Bitmap bmp = new Bitmap(this.Width,this.Height);
			Graphics g = Graphics.FromImage(bmp);
			g.Clear(Color.LightGray);

			Pen pen = new Pen(Color.Black);

			g.DrawRectangle(pen,0,0,this.Width-1,this.Height-1);

			ImageAttributes ia = new ImageAttributes();
			// Pure white pixels in the strip are not drawn, so the gray background shows through.
			ia.SetColorKey(Color.FromArgb(255,255,255),Color.FromArgb(255,255,255));


			
			ReCalculateSizes();

			Rectangle r = new Rectangle(0,0,0,0);
			for(int k= 0;k<_rows;k++)
				for(int kk= 0;kk<_cols;kk++)
				{
					int _x = _scLeft+kk*_smWidth;
					int _y = _scTop+k*_smHeight;
					int _w = _smWidth;
					int _h = _smHeight ;
					r = new System.Drawing.Rectangle(_x,_y,_w,_h);
					// Cell k*_cols+kk takes the 24-by-24 slice at that index in the strip and
					// scales it to the cell size.
					g.DrawImage(_bmpSmiles,r,(k*_cols+kk)*24,0,24,24,GraphicsUnit.Pixel,ia);

				}

			e.Graphics.DrawImage(bmp,0,0);
			bmp.Dispose();
			g.Dispose();
			pen.Dispose();
			ia.Dispose();
			base.OnPaint (e);
		}

		protected override void OnClick(EventArgs e)
		{
			base.OnClick (e);
			this.Close();
		}

		protected override void OnMouseUp(MouseEventArgs e)
		{
			// Uses the cell size from the last ReCalculateSizes call; with 26-pixel cells a tap at
			// (10, 10) gives index 0 and appends " :) ".
			int col = e.X / _smWidth;
			int row = e.Y / _smHeight;
			int i = row*_cols + col;

			for(int j=1; j<=smileys_def.Length-1; j+=2)
				if (Convert.ToInt32(smileys_def[j]) == i)
				{
					try
					{
						string tmps=((ContactIFace)ci["interface"]).stb.Text;
						int tmpbos = ((ContactIFace)ci["interface"]).stb.SelectionStart;
						// The code is padded with a space on each side and appended to the end of
						// the text, not at the caret; the caret then moves to the end and the box
						// scrolls to it.
						string _sText = " " + smileys_def[j-1] + " ";

						((ContactIFace)ci["interface"]).stb.Text+= _sText;
						
						((ContactIFace)ci["interface"]).stb.SelectionStart = ((ContactIFace)ci["interface"]).stb.Text.Length;
						((ContactIFace)ci["interface"]).stb.ScrollToCaret();
					}
					catch(Exception ex)
					{
						MessageBox.Show(ex.Message);
					}

					// Stops at the first match, so each tap inserts at most one code.
					break;
				}

			base.OnMouseUp (e);
		}

		private void SmilesForm_Resize(object sender, EventArgs e)
		{
			// Keeps the width but sets the height to the grid's computed height on every resize.
			this.Size = new Size(this.Width,this.ActualHeight);
		}

		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.Size = new System.Drawing.Size(300,300);
			this.Text = "SmilesForm";
			this.Resize += new System.EventHandler(SmilesForm_Resize);
			this.Menu = new MainMenu();
		}
	}
}
