/*
 * Plain record of one search hit; all nine fields are strings that start empty, so even sAge is
 * kept as text.
 */
namespace mChat.Plugins.SearchEm
{
	public class ICQ_Search_Result
	{
		public string	sUserUIN=string.Empty;
		public string	sNickName=string.Empty;
		public string	sFirstName=string.Empty;
		public string	sLastName=string.Empty;
		public string	sEMail=string.Empty;
		public string	sAuthFlag=string.Empty;
		public string	sOnStat=string.Empty;
		public string	sGender=string.Empty;
		public string	sAge=string.Empty;

		public ICQ_Search_Result()
		{

		}

	}
}
