/*
 * Static pens and brushes, created once when the class is first used and shared by drawing code
 * such as DrawGrid's cell backgrounds, lines and cursor frame, so painting need not create its
 * own.
 */
using System.Drawing;
using System.Drawing.Imaging;

using System.Windows.Forms;
namespace ExtControls
{
    public class ExtGraphics
    {
        public static readonly Pen blackPen = new Pen(Color.Black);
        public static readonly Pen grayPen = new Pen(Color.Gray);
        public static readonly Brush blackBrush = new SolidBrush(Color.Black);
        public static readonly Brush whiteBrush = new SolidBrush(Color.White);
        public static readonly Brush blueBrush = new SolidBrush(Color.Blue);

        public static readonly Brush hint_bush = new SolidBrush(Color.LightYellow);

        public static readonly Brush link_brush = new SolidBrush(Color.Blue);
    }
}
