/*
 * A control that draws the same smiley grid as SmilesForm, but sized from its own width and
 * height; it handles no taps.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace mChat.Plugins.Smiles
{
	public class SmilesWindow : System.Windows.Forms.Control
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

		private System.Drawing.Bitmap _bmpSmiles = null;
		public SmilesWindow()
		{
			System.Reflection.Assembly _asm = System.Reflection.Assembly.GetExecutingAssembly();

			_bmpSmiles = new Bitmap(_asm.GetManifestResourceStream("mChat.Plugins.SelectSmileys.smiles_toolbar.gif"));
		}
		/// <summary>
		/// Same layout rule as SmilesForm, but based on this control's size. A 200-pixel width
		/// gives 198 usable pixels, 8 columns of 24 + 6/8 = 24 pixels, and 28/8 + 1 = 4 rows.
		/// </summary>
		private void ReCalculateSizes()
		{
			_scLeft = 1;
			_scTop = 1;
			_scRight = this.Width-1;
			_scBottom = this.Height-1;
			_scWidth = _scRight-_scLeft;
			_scHeight = _scBottom-_scTop;

			_cols = (_scWidth/24);
			_smWidth = 24+(_scWidth - (_cols*24))/_cols;
			_smHeight = _smWidth;
			if ((28%_cols)>0) _rows = 28/_cols+1; else _rows = 28/_cols;

		}

		protected override void OnPaint(PaintEventArgs e)
		{
			// The frame is built off-screen and then copied to the control in one draw.
			Bitmap bmp = new Bitmap(this.Width,this.Height);
			Graphics g = Graphics.FromImage(bmp);
			g.Clear(Color.LightGray);

			Pen pen = new Pen(Color.Black);

			g.DrawRectangle(pen,0,0,this.Width-1,this.Height-1);

			ImageAttributes ia = new ImageAttributes();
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
					// Each cell draws the 24-pixel slice at the cell's index in the strip, with
					// white left transparent.
					g.DrawImage(_bmpSmiles,r,(k*_cols+kk)*24,0,24,24,GraphicsUnit.Pixel,ia);

				}

			e.Graphics.DrawImage(bmp,0,0);
			bmp.Dispose();
			g.Dispose();
			pen.Dispose();
			ia.Dispose();
			base.OnPaint (e);
		}

	}
}
