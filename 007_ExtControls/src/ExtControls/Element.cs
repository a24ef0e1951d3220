namespace ExtControls
{
	/// <summary>
	/// One laid-out piece of a chat message: a word with its following spaces, a link (or a piece
	/// of a long one), a smiley or a line end.
	/// </summary>
	public class Element
	{
		/// <summary>
		/// What the text is, which picks its font and brush: the time/nick header, message text,
		/// or a web or mail address.
		/// </summary>
		public enum ElType
		{
			Header,
			Other,
			Link
		}

		internal ElType		type;
		internal string		text		= "";	// what is drawn; a smiley's code; empty for a line end
		internal string		link;				// the whole address of a link
		internal int		smile		= -1;	// strip index of a smiley, -1 for text
		internal bool		line_end;

		internal int		start;				// where the element's characters are in the message text
		internal int		length;
		internal int		line;
		internal int		x;
		internal int		width;
		internal int		height;

		internal Element(ElType type)
		{
			this.type	= type;
		}
	}
}
