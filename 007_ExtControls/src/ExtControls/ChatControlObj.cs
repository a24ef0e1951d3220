namespace ExtControls
{
	/// <summary>
	/// A clickable area of a ChatControl (a link or a smiley) in control coordinates, registered
	/// while painting.
	/// </summary>
	public class ChatControlObj
	{
		/// <summary>
		/// left and top give the area's corner, x and y the point hit, text the object's text.
		/// </summary>
		public delegate void OnClickD(int left, int top, int x, int y, string text);

		private int			left;
		private int			top;
		private int			right;
		private int			bottom;
		private string		text;
		private OnClickD	on_click;

		public ChatControlObj(int left, int top, int right, int bottom, string text, OnClickD on_click)
		{
			this.left		= left;
			this.top		= top;
			this.right		= right;
			this.bottom		= bottom;
			this.text		= text;
			this.on_click	= on_click;
		}

		/// <summary>
		/// When (x, y) lies in the area (right and bottom excluded), calls the handler and returns
		/// true.
		/// </summary>
		public bool DoHit(int x, int y)
		{
			if(x < left || x >= right || y < top || y >= bottom)
			{
				return false;
			}

			if(on_click != null)
			{
				on_click(left, top, x, y, text);
			}
			return true;
		}
	}
}
