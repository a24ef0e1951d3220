using System.Drawing;

namespace ExtControls
{
	/// <summary>
	/// The colours of a ChatControl, one per ChatColorType. Setting one tells the owner through
	/// the callback given to the constructor.
	/// </summary>
	public class ChatColors
	{
		private Color[]				colors	= new Color[(int)ChatColorType.__InternalLast];
		private ChatColorChangedD	on_changed;

		public ChatColors(ChatColorChangedD on_changed)
		{
			this.on_changed	= on_changed;
		}

		/// <summary>
		/// Colours are stored opaque: the device ignored alpha, so values such as
		/// Color.FromArgb(0xE6FFDE) (alpha 0) were meant as plain RGB, while desktop GDI+ would paint
		/// nothing with them.
		/// </summary>
		public Color this[ChatColorType type]
		{
			get{ return colors[(int)type]; }
			set
			{
				Color color	= Color.FromArgb(255, value);
				if(colors[(int)type] == color)
				{
					return;
				}

				colors[(int)type]	= color;
				if(on_changed != null)
				{
					on_changed();
				}
			}
		}
	}
}
