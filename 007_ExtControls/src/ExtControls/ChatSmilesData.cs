using System.Collections.Generic;
using System.Drawing;

namespace ExtControls
{
	/// <summary>
	/// The smileys a ChatControl shows: text codes mapped to images of one strip, the image size,
	/// and the callback that paints an image. One instance may be shared by many controls.
	/// </summary>
	public class ChatSmilesData
	{
		/// <summary>
		/// Paints image index with its top-left corner at (x, y).
		/// </summary>
		public delegate void OnPaintImageD(Graphics g, int index, int x, int y);

		public OnPaintImageD		OnPaintImage;

		// A code and the strip index of its image.
		private struct Corr
		{
			public string	code;
			public int		index;
		}

		// Kept longest code first, so the first code that matches is the longest.
		private List<Corr>			corrs	= new List<Corr>();
		private int					width;
		private int					height;

		public ChatSmilesData()
		{
		}

		public void Clear()
		{
			corrs.Clear();
		}

		/// <summary>
		/// Adds the code for image index. Several codes may share one image; an empty code is
		/// ignored.
		/// </summary>
		public void AddCorr(string code, int index)
		{
			if(code == null || code.Length == 0)
			{
				return;
			}

			Corr corr	= new Corr();
			corr.code	= code;
			corr.index	= index;

			int at	= 0;
			while(at < corrs.Count && corrs[at].code.Length >= code.Length)
			{
				at++;
			}
			corrs.Insert(at, corr);
		}

		/// <summary>
		/// Size of one smiley image in pixels.
		/// </summary>
		public void SetSizes(int width, int height)
		{
			this.width	= width;
			this.height	= height;
		}

		public int Width
		{
			get{ return width; }
		}

		public int Height
		{
			get{ return height; }
		}

		/// <summary>
		/// True when there is something to show: codes, a size and a painter.
		/// </summary>
		internal bool Usable
		{
			get{ return corrs.Count != 0 && width > 0 && height > 0 && OnPaintImage != null; }
		}

		/// <summary>
		/// Finds the longest code that starts at text[pos]; gives its image index and length.
		/// </summary>
		internal bool Find(string text, int pos, out int index, out int length)
		{
			foreach(Corr corr in corrs)
			{
				if(pos + corr.code.Length <= text.Length &&
					string.CompareOrdinal(text, pos, corr.code, 0, corr.code.Length) == 0)
				{
					index	= corr.index;
					length	= corr.code.Length;
					return true;
				}
			}

			index	= -1;
			length	= 0;
			return false;
		}

		internal void PaintImage(Graphics g, int index, int x, int y)
		{
			if(OnPaintImage != null)
			{
				OnPaintImage(g, index, x, y);
			}
		}
	}
}
