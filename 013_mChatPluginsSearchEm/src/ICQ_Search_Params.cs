/*
 * Plain holder of search criteria: every text field starts as an empty string rather than null,
 * the two ushort fields and the byte start at zero, and the flag starts false.
 */
namespace mChat.Plugins.SearchEm
{
	public class ICQ_Search_Params
	{
		public string scity=string.Empty;
		public string sstate=string.Empty;
		public string scompany=string.Empty;
		public string sdepartment=string.Empty;
		public string sposition=string.Empty;
		public ushort uminage=0;
		public ushort umaxage=0;
		public byte bytegender=0;
		public string sfirstname=string.Empty;
		public string slastname=string.Empty;
		public string snickname=string.Empty;
		public string semail=string.Empty;
		public bool bonlsearch=false;

		public ICQ_Search_Params()
		{
		}
	}
}
