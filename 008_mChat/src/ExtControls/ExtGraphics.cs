/*
 * Shared drawing helpers: static pens and brushes reused across paint calls, create methods that
 * dispose the previous GDI object before returning its replacement, and drawChecker, which paints
 * a checkbox square and, when it is checked, a blue tick polygon inside it.
 */
using System.Drawing;

namespace ExtControls
{
	public class ExtGraphics
	{

		public static readonly Pen blackPen=new Pen(Color.Black);
		public static readonly Pen grayPen=new Pen(Color.Gray);
		public static readonly Brush blackBrush=new SolidBrush(Color.Black);
		public static readonly Brush whiteBrush=new SolidBrush(Color.White);
		public static readonly Brush blueBrush=new SolidBrush(Color.Blue);
		public static readonly Brush hint_bush=new SolidBrush(Color.LightYellow);
		public static readonly Brush link_brush=new SolidBrush(Color.Blue);

		/// <summary>
		/// Callers pass in the object being replaced and store the result, as in
		/// field=createBrush(field, c); null is accepted on the first call.
		/// </summary>
		public static Brush createBrush(Brush old_brush, Color color)
		{
			if(old_brush!=null)
				old_brush.Dispose();
			return new SolidBrush(color);
		}

		public static Pen createPen(Pen old_pen, Color color)
		{
			if(old_pen!=null)
				old_pen.Dispose();
			return new Pen(color);
		}

		public static Font createFont(Font old_font, int size,FontStyle style)
		{
			if(old_font!=null)
				old_font.Dispose();
			return new Font("Arial", size, style);
		}


		public static void drawChecker(Graphics g, Rectangle r,bool isChecked)
		{
			g.FillRectangle(whiteBrush,r);
			g.DrawRectangle(grayPen,r);
			if(!isChecked)return;
			// For a 12x12 rectangle at the origin: nOffset=5, x=4, y=10, which gives the points
			// (4,12), (11,1), (4,7) and (1,4).
			int len=r.Width;
			int nOffset = (len/3 + 1);
			Point [] polygon = new Point[4];
			int x=r.Left + r.Width/3;
			int y=r.Bottom - nOffset/2;
			polygon[0] = new Point(x, (2*y + nOffset)/2);
			polygon[1] = new Point(r.Right-1, r.Top + r.Height/10);
			polygon[2] = new Point(x, (2*y - nOffset)/2);
			polygon[3] = new Point(r.Left+1         , r.Top + r.Height/3);
			g.FillPolygon(blueBrush,polygon);
		}
	}
}
