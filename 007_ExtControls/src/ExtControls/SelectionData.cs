namespace ExtControls
{
	/// <summary>
	/// A place in the chat text: message index and a character position in that message's text.
	/// Message.CalcSelData gives the position just after the character hit, so a hit on the first
	/// character gives 1. message is -1 when no place is held.
	/// </summary>
	struct SelectionData
	{
		public int	message;
		public int	pos;

		// Places are ordered by message first, then by position.
		public static bool operator <(SelectionData a, SelectionData b)
		{
			return a.message < b.message || (a.message == b.message && a.pos < b.pos);
		}

		public static bool operator >(SelectionData a, SelectionData b)
		{
			return b < a;
		}

		public static bool operator ==(SelectionData a, SelectionData b)
		{
			return a.message == b.message && a.pos == b.pos;
		}

		public static bool operator !=(SelectionData a, SelectionData b)
		{
			return !(a == b);
		}

		public override bool Equals(object obj)
		{
			return obj is SelectionData && this == (SelectionData)obj;
		}

		public override int GetHashCode()
		{
			return (message << 16) ^ pos;
		}
	}
}
