/*
 * Typed wrapper over an ArrayList of ICQ_Search_Result items that only grows: Add appends, and the
 * read-only indexer casts each item back on read.
 */
using System;
using System.Collections;

namespace mChat.Plugins.SearchEm
{
	public class ICQ_Search_ResultCollection
	{
		private ArrayList _elems=new ArrayList();

		public ICQ_Search_ResultCollection()
		{

		}

		public int Count
		{
			get { return (_elems.Count); }
		}

		public int Add(ICQ_Search_Result val)
		{
			_elems.Add(val);

			// The new item's zero-based index; the first Add returns 0.
			return (_elems.Count - 1);
		}

		public ICQ_Search_Result this[int key]
		{
			// An index outside 0 to Count-1 makes ArrayList throw ArgumentOutOfRangeException.
			get { return ((ICQ_Search_Result)_elems[key]); }
		}

	}

}
