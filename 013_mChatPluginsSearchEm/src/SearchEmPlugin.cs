/*
 * Adds a people search to the ICQ connection. It puts a submenu into the ICQ toolbar button or the
 * connect menu, shows a tab of search fields, and turns the filled fields into one binary request
 * sent through the ICQ client. Start only waits for plugin initialisation; Aht_onProtocolNotify
 * then picks up the client and builds the menu. The tab's controls are kept in a keyed table, and
 * button_StartSearch reads that table into a parameter object for StartSearch. StartSearch
 * attaches Aht_OnIncomingPacket, which decodes each reply, and SendResults posts every result as
 * an incoming message in one results chat, while bInSearch records whether that handler is
 * attached.
 */
using System;
using mChat.Plugins.icq;
using System.Windows.Forms;
using mChat.Core;
using mChat.common;
using mChat.Interface;
using mChat.Controls;
using System.Drawing;
using System.Collections;
using System.IO;
using System.Text;

namespace mChat.Plugins.SearchEm
{
	/// <summary>
	/// Implements mChatPlugin through Start, Name and Stop; apart from the subscription made in
	/// Start, all work runs from menu, button and client events.
	/// </summary>
	public class SearchEmPlugin : mChatPlugin
	{

		// Declare the "copy" menu items.
		public static System.Windows.Forms.ContextMenu ContextMenuClipboardOperations;
		private System.Windows.Forms.MenuItem menupCut;
		private System.Windows.Forms.MenuItem menupCopy;
		private System.Windows.Forms.MenuItem menupPaste;
		private System.Windows.Forms.MenuItem menupClear;
		private System.Windows.Forms.MenuItem menuItem1;
		private System.Windows.Forms.MenuItem menupSelectAll;

		/// <summary>
		/// Stays true until Start has subscribed to plugin initialisation, so calling Start again
		/// adds no second subscription.
		/// </summary>
		private bool bNExist = true;
		/// <summary>
		/// True until a successful intermediate reply arrives for the current search; the
		/// final-reply branch uses it to tell "nothing found" apart from a failed last reply.
		/// </summary>
		private bool bFirst = true;
		/// <summary>
		/// True while Aht_OnIncomingPacket is attached to the client; every attach and detach of
		/// that handler sets it alongside.
		/// </summary>
		private bool bInSearch = false;

		/// <summary>
		/// The ICQ client, set by Aht_onProtocolNotify; it stays null when no ICQ protocol is
		/// installed, and the search paths return early in that case.
		/// </summary>
		private icqClient cl = null;
		/// <summary>
		/// Input controls of the search tab by key; the keys added in CreateSetParamsTab must match
		/// the ones read in button_StartSearch.
		/// </summary>
		private Hashtable controls = new Hashtable();


		public SearchEmPlugin()
		{
		}

		/// <summary>
		/// Defers the menu setup to the OnAfterInitPlugins notification, where Aht_onProtocolNotify
		/// looks up the ICQ protocol.
		/// </summary>
		public void Start(){

			if (bNExist)
			{
				Global.NotifyQueue.OnAfterInitPlugins += new mChatEvent(Aht_onProtocolNotify);
				bNExist = false;
			}

		}

		public string Name(){ return "SearchEm © :D"; }

		public void Stop(){

		}

		/// <summary>
		/// On the "MSP" device the submenu goes into the connect menu; elsewhere it is appended to
		/// the drop-down of the first toolbar menu button whose function name is "ICQ", and nothing
		/// is added if no such button exists.
		/// </summary>
		private void CreateSearchEmMenu(){

			MenuItem.MenuItemCollection mic = null;

			if (Global.RunningDevice == "MSP")
			{
				Global.AddToConnectMenu("ICQ", CreateSearchEmSubMenu());
				return;
			}

			foreach (ToolBarButton tb in Global.MainToolBar.Buttons)
			{
				gsToolBarButton button = (gsToolBarButton)tb;
				if ((button.ButtonType == mChatToolBarButtonType.mChatButtonTypeMenu) & (button.FunctionName == "ICQ"))
				{
					mic = button.DropDownMenu.MenuItems;
					// A separator is added only when the drop-down holds exactly 14 items; with
					// any other count the submenu is appended directly.
					if (mic.Count == 14)
					{
						GSMenuItem mD = new GSMenuItem();
						mD.Text = "-";
						button.DropDownMenu.MenuItems.Add(mD);
					}
					button.DropDownMenu.MenuItems.Add(CreateSearchEmSubMenu());
					break;
				}
			}
		}

		/// <summary>
		/// Builds a parent item with two children: one opens the search tab, the other cancels a
		/// running search through the same handler as the tab's cancel button.
		/// </summary>
		private GSMenuItem CreateSearchEmSubMenu(){

			GSMenuItem mUp = new GSMenuItem();
			mUp.Text = ConfigParser.Instance.GetLangValue("[plug.SearchEm]menu1");

			GSMenuItem mSend = new GSMenuItem();
			mSend.Text = ConfigParser.Instance.GetLangValue("[plug.SearchEm]item3");
			mSend.Click += new EventHandler(this.SearchEmUp_Click);
			mUp.MenuItems.Add(mSend);

			GSMenuItem mQf = new GSMenuItem();
			mQf.Text = ConfigParser.Instance.GetLangValue("[plug.SearchEm]item2");
			mQf.Click += new EventHandler(this.mSearchCancel_Click);
			mUp.MenuItems.Add(mQf);
			return mUp;
		}

		/// <summary>
		/// Appends five words: the family, the subtype, a zero word, a random word and the subtype
		/// again.
		/// </summary>
		private void SNACAppend(MemoryStream pck, ushort Family, ushort Subtype){

			bindata.WriteWord(pck, Family);
			bindata.WriteWord(pck, Subtype);
			bindata.WriteWord(pck, 0);
			// r.Next(255) yields 0 to 254, so the random word's high byte is always zero.
			Random r = new Random();
			ushort SNACID = (ushort)r.Next(255);
            bindata.WriteWord(pck, SNACID);
			bindata.WriteWord(pck, Subtype);

		}

		/// <summary>
		/// Converts the string from UTF-16 into the configured codepage and writes the raw bytes
		/// with no length and no terminator; StartSearch writes both around each call.
		/// </summary>
		public static void WriteString(MemoryStream pck, string Value){
			
			byte [] bt = Encoding.Convert(Encoding.Unicode, Encoding.GetEncoding(ConfigParser.Instance.settings_codepage), Encoding.Unicode.GetBytes(Value));
			pck.Write(bt, 0, bt.Length);
		}

		/// <summary>
		/// Reads uSize bytes and decodes them from the configured codepage; callers pass a count
		/// that already leaves out the zero terminator.
		/// </summary>
		public static string ReadString(MemoryStream pck, ushort uSize){

			byte [] byteString = new Byte[uSize];

			pck.Read(byteString, 0, uSize);
			byte [] byteR = Encoding.Convert(Encoding.GetEncoding(ConfigParser.Instance.settings_codepage), Encoding.Unicode, byteString);

			return Encoding.Unicode.GetString(byteR,0,byteR.Length);
		}

		/// <summary>
		/// Joins two words read with bindata.ReadRWord, the first as the low half and the second as
		/// the high half: 0x5678 followed by 0x1234 gives 0x12345678.
		/// </summary>
		public static uint ReadRDWord(MemoryStream pck){
			ushort r0 = bindata.ReadRWord (pck);
			ushort r1 = bindata.ReadRWord (pck);
			return r1*65536u + r0;
		}

		/// <summary>
		/// Only opens or re-selects the search tab; the search itself starts from that tab's
		/// button.
		/// </summary>
		private void SearchEmUp_Click(object sender, System.EventArgs e){

			CreateSetParamsTab();

		}

		/// <summary>
		/// Builds and sends one search request; nothing is sent without a client or without at
		/// least one criterion.
		/// </summary>
		private void StartSearch(ICQ_Search_Params srs){

			if (cl == null) return;

			// A new search replaces a running one, and the handler is detached first so it is
			// never attached twice. Delegate removal matches on target and method, so this fresh
			// delegate removes the one attached earlier.
			if (bInSearch){

				cl.OnIncomingPacket -= new mChatEvent(this.Aht_OnIncomingPacket);
				bInSearch = false;
			}

			string scity = srs.scity;
			string sstate = srs.sstate;
			string scompany = srs.scompany;
			string sdepartment = srs.sdepartment;
			string sposition = srs.sposition;
			ushort uminage = srs.uminage;
			ushort umaxage = srs.umaxage;
			byte bytegender = srs.bytegender;
			string sfirstname = srs.sfirstname;
			string slastname = srs.slastname;
			string snickname = srs.snickname;
			string semail = srs.semail;
			bool bonlsearch = srs.bonlsearch;

			// Counts the request body bytes after its outer length word. The 12 covers the fixed
			// part written after that word: 2 + 4 + 4 + 2. Each text field adds its length plus 7
			// (type word, two length words, the text, a zero byte), the age range adds 8, and
			// gender and the online flag add 5 each. Example: a nickname "bob" alone gives 12 + 3
			// + 7 = 22.
			ushort fullsnac_size = 12;

			if (scity != "") fullsnac_size += (ushort)(scity.Length+7);
			if (sstate != "") fullsnac_size += (ushort)(sstate.Length+7);
			if (scompany != "") fullsnac_size += (ushort)(scompany.Length+7);
			if (sdepartment != "") fullsnac_size += (ushort)(sdepartment.Length+7);
			if (sposition != "") fullsnac_size += (ushort)(sposition.Length+7);
			if (uminage > 0) fullsnac_size += 8;
			if (bytegender > 0) fullsnac_size += 5;
			if (sfirstname != "") fullsnac_size += (ushort)(sfirstname.Length+7);
			if (slastname != "") fullsnac_size += (ushort)(slastname.Length+7);
			if (snickname != "") fullsnac_size += (ushort)(snickname.Length+7);
			if (semail != "") fullsnac_size += (ushort)(semail.Length+7);
			if (bonlsearch) fullsnac_size += 5;

			//create and send packet
			MemoryStream pck = new MemoryStream();
			// Everything after this is appended to the stream returned by cl.CreateFLAP, which is
			// also the stream handed to PacketSend.
			pck = cl.CreateFLAP(0x02);
			SNACAppend(pck, 0x0015, 0x02);

			bindata.WriteWord(pck, 0x0001); //TLV Type
			bindata.WriteWord(pck, fullsnac_size); //TLV Lenght

			// This inner size counts only the bytes after itself, so it is two less than the outer
			// one: 22 becomes 20 in the nickname-only example.
			bindata.WriteRWord(pck, (ushort)(fullsnac_size - 2));

			// The login UIN must parse as an Int32; otherwise Convert throws, no packet is sent,
			// and the catch in button_StartSearch logs the message.
			uint myuin = (uint)Convert.ToInt32(cl.loginUIN);
			bindata.WriteRDWord(pck, (uint)myuin);
			bindata.WriteDWord(pck, 0xD0070200);
			bindata.WriteWord(pck, 0x5F05);

			// Every text field is written the same way: a type word, then the length plus 3
			// (covering the next word, the text and its zero byte), then the length plus 1 (the
			// text and its zero byte), then the encoded text and a trailing zero. For "bob" the
			// two length words are 6 and 4.
			if (scity != ""){

				bindata.WriteWord(pck, 0x9001);
				bindata.WriteRWord(pck, (ushort)(scity.Length+3));
				bindata.WriteRWord(pck, (ushort)(scity.Length+1));

				WriteString(pck, scity);
				pck.WriteByte(0x00);
			}
			
			if (sstate != ""){

				bindata.WriteWord(pck, 0x009A01);
				bindata.WriteRWord(pck, (ushort)(sstate.Length+3));
				bindata.WriteRWord(pck, (ushort)(sstate.Length+1));

				WriteString(pck, sstate);
				pck.WriteByte(0x00);

			}

			if (scompany != ""){

				bindata.WriteWord(pck, 0x00AE01);
				bindata.WriteRWord(pck, (ushort)(scompany.Length+3));
				bindata.WriteRWord(pck, (ushort)(scompany.Length+1));

				WriteString(pck, scompany);
				pck.WriteByte(0x00);
			}

			if (sdepartment != ""){

				bindata.WriteWord(pck, 0xB801);
				bindata.WriteRWord(pck, (ushort)(sdepartment.Length+3));
				bindata.WriteRWord(pck, (ushort)(sdepartment.Length+1));

				WriteString(pck, sdepartment);
				pck.WriteByte(0x00);
			}

			if (sposition != ""){

				bindata.WriteWord(pck, 0xC201);
				bindata.WriteRWord(pck, (ushort)(sposition.Length+3));
				bindata.WriteRWord(pck, (ushort)(sposition.Length+1));

				WriteString(pck, sposition);
				pck.WriteByte(0x00);
			}

			// The age pair is written only when the minimum is above zero, so the blank age choice
			// sends no age field at all.
			if (uminage > 0){

				bindata.WriteWord(pck, 0x006801);
				bindata.WriteWord(pck, 0x0400);
				bindata.WriteRWord(pck, (ushort)(uminage));
				bindata.WriteRWord(pck, (ushort)(umaxage));
			}

			// Gender 0 means no filter; 1 and 2 are sent as the byte itself, in the order of the
			// tab's gender list.
			if (bytegender > 0){

				bindata.WriteWord(pck, 0x007C01);
				bindata.WriteWord(pck, 0x0100);
				pck.WriteByte(bytegender);
			}

			if (sfirstname != ""){

				bindata.WriteWord(pck, 0x004001);
				bindata.WriteRWord(pck, (ushort)(sfirstname.Length+3));
				bindata.WriteRWord(pck, (ushort)(sfirstname.Length+1));

				WriteString(pck, sfirstname);
				pck.WriteByte(0x00);
			}

			if (slastname != ""){

				bindata.WriteWord(pck, 0x004A01);
				bindata.WriteRWord(pck, (ushort)(slastname.Length+3));
				bindata.WriteRWord(pck, (ushort)(slastname.Length+1));

				WriteString(pck, slastname);
				pck.WriteByte(0x00);
			}

			if (snickname != ""){

				bindata.WriteWord(pck, 0x005401);
				bindata.WriteRWord(pck, (ushort)(snickname.Length+3));
				bindata.WriteRWord(pck, (ushort)(snickname.Length+1));

				WriteString(pck, snickname);
				pck.WriteByte(0x00);
			}

			if (semail != ""){

				bindata.WriteWord(pck, 0x005E01);
				bindata.WriteRWord(pck, (ushort)(semail.Length+3));
				bindata.WriteRWord(pck, (ushort)(semail.Length+1));

				WriteString(pck, semail);
				pck.WriteByte(0x00);
			}

			// Only a checked box adds the online flag; an unchecked box sends no field rather than
			// a zero.
			if (bonlsearch){

				bindata.WriteWord(pck, 0x003002);
				bindata.WriteWord(pck, 0x0100);
				pck.WriteByte(0x01);
			}

			// A size still equal to 12 means no field was written, so the built packet is dropped
			// and the user is told there is nothing to search.
			if (fullsnac_size > 12){

				// bFirst is reset so this search is judged only by its own replies, and the
				// handler is attached before the packet goes out.
				bInSearch = true;
				bFirst = true;

				cl.OnIncomingPacket += new mChatEvent(this.Aht_OnIncomingPacket);
				cl.PacketSend(pck);

			} else {

				MessageBox.Show(ConfigParser.Instance.GetLangValue("[plug.SearchEm]nothingsearch"));

			}

		}

		/// <summary>
		/// Only detaches the reply handler and informs the user; nothing goes to the server, so
		/// replies that still arrive are no longer processed.
		/// </summary>
		private void mSearchCancel_Click(object sender, System.EventArgs e){

			if (bInSearch)
			{
				if (cl == null) return;
				cl.OnIncomingPacket -= new mChatEvent(this.Aht_OnIncomingPacket);
				bInSearch = false;

				MessageBox.Show(ConfigParser.Instance.GetLangValue("[plug.SearchEm]cancelsearch"));

			}

		}


		/// <summary>
		/// Runs once, because it removes its own subscription first. Without an "ICQ" entry it
		/// returns, which leaves cl null and adds no menu.
		/// </summary>
		private void Aht_onProtocolNotify(object eventdata){

			Global.NotifyQueue.OnAfterInitPlugins -= new mChatEvent(Aht_onProtocolNotify);

			object result = Global.InstalledProtocols["ICQ"];

			if (result == null) return;

			cl = ((IcqPlugin)result).ic;

			CreateSearchEmMenu();
		}

		/// <summary>
		/// Sees every packet the client receives while a search runs. It recognises two header
		/// patterns that differ only in byte 24: with 0xA4 the handler stays attached for further
		/// replies, and with 0xAE the search ends. Byte 26 equal to 10 marks success, and a
		/// successful record is parsed from offset 29. Packets that match neither pattern are
		/// ignored.
		/// </summary>
		private void Aht_OnIncomingPacket(object eventdata){

			MemoryStream srv = (MemoryStream)eventdata;
			// Parsing uses absolute offsets through GetBuffer and Seek, so the position is reset
			// before anything is read.
			srv.Seek(0, SeekOrigin.Begin);

			ICQ_Search_Result sres;
			ushort len;

			if (bInSearch & 
				(srv.GetBuffer()[1] == 0x15) & 
				(srv.GetBuffer()[2] == 0x00) & 
				(srv.GetBuffer()[3] == 0x03) &
				(srv.GetBuffer()[10] == 0x00) &
				(srv.GetBuffer()[11] == 0x01) &
				(srv.GetBuffer()[20] == 0xDA) &
				(srv.GetBuffer()[21] == 0x07) &
				(srv.GetBuffer()[22] == 0x02) &
				(srv.GetBuffer()[23] == 0x00) &
				(srv.GetBuffer()[24] == 0xA4) &
				(srv.GetBuffer()[25] == 0x01)
				)
			{
				// A successful intermediate reply clears bFirst, so a later failed final reply is
				// reported as an error rather than as nothing found.
				if (srv.GetBuffer()[26] == 10){ //ok
					
					bFirst = false;
					srv.Seek(29, SeekOrigin.Begin);

					sres = new ICQ_Search_Result();

					sres.sUserUIN = ReadRDWord(srv).ToString();

					// Each text has a prefix that counts its zero terminator: a prefix of 4 reads
					// 3 bytes, and the Seek skips the zero. A prefix of 1 gives an empty string
					// without reading.
					len = (ushort)(bindata.ReadRWord(srv) - 1);
					sres.sNickName = "";
					if (len != 0) sres.sNickName = ReadString(srv, len);
					srv.Seek(1, SeekOrigin.Current);

					len = (ushort)(bindata.ReadRWord(srv) - 1);
					sres.sFirstName = "";
					if (len != 0) sres.sFirstName = ReadString(srv, len);
					srv.Seek(1, SeekOrigin.Current);

					len = (ushort)(bindata.ReadRWord(srv) - 1);
					sres.sLastName = "";
					if (len != 0) sres.sLastName = ReadString(srv, len);
					srv.Seek(1, SeekOrigin.Current);

					len = (ushort)(bindata.ReadRWord(srv) - 1);
					sres.sEMail = "";
					if (len != 0) sres.sEMail = ReadString(srv, len);
					srv.Seek(1, SeekOrigin.Current);

					// Auth, status and gender codes are replaced by localized text for the listed
					// values; any other value is kept as its decimal number.
					sres.sAuthFlag = srv.ReadByte().ToString();
					switch (sres.sAuthFlag)
					{
						case "0":
							sres.sAuthFlag = ConfigParser.Instance.GetLangValue("[plug.SearchEm]authflag1");
							break;
						case "1":
							sres.sAuthFlag = ConfigParser.Instance.GetLangValue("[plug.SearchEm]authflag2");
							break;
					}

					sres.sOnStat = bindata.ReadRWord(srv).ToString();
					switch (sres.sOnStat)
					{
						case "0":
							sres.sOnStat = ConfigParser.Instance.GetLangValue("[plug.SearchEm]status1");
							break;
						case "1":
							sres.sOnStat = ConfigParser.Instance.GetLangValue("[plug.SearchEm]status2");
							break;
						case "2":
							sres.sOnStat = ConfigParser.Instance.GetLangValue("[plug.SearchEm]status3");
							break;
					}

					sres.sGender = srv.ReadByte().ToString();
					switch (sres.sGender)
					{
						case "0":
							sres.sGender = ConfigParser.Instance.GetLangValue("[plug.SearchEm]gender1");
							break;
						case "1":
							sres.sGender = ConfigParser.Instance.GetLangValue("[plug.SearchEm]gender2");
							break;
						case "2":
							sres.sGender = ConfigParser.Instance.GetLangValue("[plug.SearchEm]gender3");
							break;
					}

					sres.sAge = bindata.ReadRWord(srv).ToString();
					srv.Seek(0, SeekOrigin.Begin);

					SendResults(sres);
				}
				else
				{
					// A failed intermediate reply ends the search without any message.
					bInSearch = false;
					if (cl == null) return;
					cl.OnIncomingPacket -= new mChatEvent(this.Aht_OnIncomingPacket);
				}

				return;
			}

			if (bInSearch & 
				(srv.GetBuffer()[1] == 0x15) & 
				(srv.GetBuffer()[2] == 0x00) & 
				(srv.GetBuffer()[3] == 0x03) &
				(srv.GetBuffer()[10] == 0x00) &
				(srv.GetBuffer()[11] == 0x01) &
				(srv.GetBuffer()[20] == 0xDA) &
				(srv.GetBuffer()[21] == 0x07) &
				(srv.GetBuffer()[22] == 0x02) &
				(srv.GetBuffer()[23] == 0x00) &
				(srv.GetBuffer()[24] == 0xAE) &
				(srv.GetBuffer()[25] == 0x01)
				)
			{
				// The final reply always ends the search, whatever its status. Example: two 0xA4
				// replies with status 10 post two results and clear bFirst; a following 0xAE reply
				// with status 10 posts a third result and shows the completion message.
				if (cl == null) return;
				cl.OnIncomingPacket -= new mChatEvent(this.Aht_OnIncomingPacket);
				bInSearch = false;

				// A failure with no earlier result means the search found nobody.
				if ((bFirst) & (srv.GetBuffer()[26] != 10)){
					MessageBox.Show(ConfigParser.Instance.GetLangValue("[plug.SearchEm]notfound"));
					return;
				}

				// A failure after earlier results is reported as an error, and bFirst is reset.
				if( srv.GetBuffer()[26] != 10){ //cancel
					MessageBox.Show(ConfigParser.Instance.GetLangValue("[plug.SearchEm]cancelerror"));
					bFirst = true;
					return;
				}

				// A successful final reply carries one last record in the same layout as the
				// intermediate ones, and it is posted before the completion message.
				sres = new ICQ_Search_Result();
				srv.Seek(29, SeekOrigin.Begin);
				sres.sUserUIN = ReadRDWord(srv).ToString();

				len = (ushort)(bindata.ReadRWord(srv) - 1);
				sres.sNickName = "";
				if (len != 0) sres.sNickName = ReadString(srv, len);
				srv.Seek(1, SeekOrigin.Current);

				len = (ushort)(bindata.ReadRWord(srv) - 1);
				sres.sFirstName = "";
				if (len != 0) sres.sFirstName = ReadString(srv, len);
				srv.Seek(1, SeekOrigin.Current);

				len = (ushort)(bindata.ReadRWord(srv) - 1);
				sres.sLastName = "";
				if (len != 0) sres.sLastName = ReadString(srv, len);
				srv.Seek(1, SeekOrigin.Current);

				len = (ushort)(bindata.ReadRWord(srv) - 1);
				sres.sEMail = "";
				if (len != 0) sres.sEMail = ReadString(srv, len);
				srv.Seek(1, SeekOrigin.Current);

				sres.sAuthFlag = srv.ReadByte().ToString();
				switch (sres.sAuthFlag)
				{
					case "0":
						sres.sAuthFlag = ConfigParser.Instance.GetLangValue("[plug.SearchEm]authflag1");
						break;
					case "1":
						sres.sAuthFlag = ConfigParser.Instance.GetLangValue("[plug.SearchEm]authflag2");
						break;
				}

				sres.sOnStat = bindata.ReadRWord(srv).ToString();
				switch (sres.sOnStat)
				{
					case "0":
						sres.sOnStat = ConfigParser.Instance.GetLangValue("[plug.SearchEm]status1");
						break;
					case "1":
						sres.sOnStat = ConfigParser.Instance.GetLangValue("[plug.SearchEm]status2");
						break;
					case "2":
						sres.sOnStat = ConfigParser.Instance.GetLangValue("[plug.SearchEm]status3");
						break;
				}

				sres.sGender = srv.ReadByte().ToString();
				switch (sres.sGender)
				{
					case "0":
						sres.sGender = ConfigParser.Instance.GetLangValue("[plug.SearchEm]gender1");
						break;
					case "1":
						sres.sGender = ConfigParser.Instance.GetLangValue("[plug.SearchEm]gender2");
						break;
					case "2":
						sres.sGender = ConfigParser.Instance.GetLangValue("[plug.SearchEm]gender3");
						break;
				}

				sres.sAge = bindata.ReadRWord(srv).ToString();
				srv.Seek(0, SeekOrigin.Begin);

				SendResults(sres);
				MessageBox.Show(ConfigParser.Instance.GetLangValue("[plug.SearchEm]searchcomplete"));
			}

		}

		/// <summary>
		/// Posts one result as an incoming message in a results chat. The chat is a contact with ID
		/// "1" and protocol "history", created on first use and reused after that, so the results
		/// of all searches collect in one place.
		/// </summary>
		private void SendResults(ICQ_Search_Result res){

			ContactItem contact = Global.Contacts.Find("1", "history");
			if (contact == null)
			{
				contact = new ContactItem();
				contact.ID = "1";
				contact.DisplayName = ConfigParser.Instance.GetLangValue("[plug.SearchEm]results_tab");
				contact.options["Proto"] = "history";
				// the results chat is not a contact of any list: it is left out of the contact file
				contact.options["DenySave"] = Boolean.TrueString;
				Global.Contacts.Add(contact);
			}

			mChatMessage rmsg = new mChatMessage();
			rmsg.frommsg = contact;
			rmsg.protocol = "history";
			rmsg.direction = mChatMessageDirection.mDirectionIncoming;
			rmsg.SendStatus = true;

			// The UIN line is always written, and every other line only when its value is
			// non-empty. Names and e-mail come from the server and are HTML-escaped; auth, status,
			// gender and age are localized texts or numbers and go in as they are. Labels are bold
			// and each line ends in CRLF.
			rmsg.msgtext = rmsg.msgtext + "<b>UIN:</b> " + res.sUserUIN + "\r\n";
			if (res.sNickName != string.Empty) rmsg.msgtext = rmsg.msgtext + "<b>Nickname:</b> " + HtmlEncode(res.sNickName) + "\r\n";
			if (res.sFirstName != string.Empty) rmsg.msgtext = rmsg.msgtext + "<b>First:</b> " + HtmlEncode(res.sFirstName) + "\r\n";
			if (res.sLastName != string.Empty) rmsg.msgtext = rmsg.msgtext + "<b>Last:</b> " + HtmlEncode(res.sLastName) + "\r\n";
			if (res.sEMail != string.Empty) rmsg.msgtext = rmsg.msgtext + "<b>E-mail:</b> " + HtmlEncode(res.sEMail) + "\r\n";
			if (res.sAuthFlag != string.Empty) rmsg.msgtext = rmsg.msgtext + "<b>Auth:</b> " + res.sAuthFlag + "\r\n";
			if (res.sOnStat != string.Empty) rmsg.msgtext = rmsg.msgtext + "<b>Status:</b> " + res.sOnStat + "\r\n";
			if (res.sGender != string.Empty) rmsg.msgtext = rmsg.msgtext + "<b>Gender:</b> " + res.sGender + "\r\n";
			if (res.sAge != string.Empty) rmsg.msgtext = rmsg.msgtext + "<b>Age:</b> " + res.sAge + "\r\n";

			// Delivered as an incoming message, so it is shown like any message received from that
			// contact.
			Global.NotifyQueue.onReceiveMessage(rmsg);
		}

		/// <summary>
		/// The ampersand is replaced first so the entities added by the later replacements are not
		/// escaped again. "a&lt;b" becomes "a&amp;lt;b", whereas escaping &amp; last would give
		/// "a&amp;amp;lt;b". Null is returned as null.
		/// </summary>
		private static string HtmlEncode(string value){

			if (value == null) return value;
			return value.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
		}

		/// <summary>
		/// While a tab whose Tag is the string "Search tab" exists, that tab is selected and reused
		/// with its typed values, and no second tab is added. Otherwise a new tab is built and the
		/// control table is cleared first, since Hashtable.Add throws on a key that is already
		/// present.
		/// </summary>
		private void CreateSetParamsTab(){

			gsForm thisform = (gsForm)Global.MainForm;
			for (int l=0; l<thisform.tabControl.Count; l++)
			{

				object o = thisform.tabControl.GetItem(l).Tag;
				if (o != null){
					if (o.GetType() == typeof(string)){
						string tag = (string)o;
						if (tag == "Search tab") {
							if (thisform.tabControl.SelectedIndex != l)
							{
								thisform.tabControl.SelectedIndex = l;
							}
							return;
						}
					}
				}
			}

			fenlerenTabItem tb = thisform.tabControl.AddItem(ConfigParser.Instance.GetLangValue("[plug.SearchEm]params_tab"),Color.LightSkyBlue);
			tb.Tag = "Search tab";
			controls.Clear();

			// In VGA mode every control height is doubled.
			int rate = ConfigParser.Instance.settings_vgamode ? 2 : 1;
			// ltop is the top of the next row and moves down by that row's height once the row is
			// placed.
			int ltop = 2;

			Label lbl = new Label();
			tb.tabsheet.Controls.Add(lbl);
			lbl.Text = ConfigParser.Instance.GetLangValue("[plug.SearchEm]nickname");
			lbl.Top = ltop;
			lbl.Left = 2;
			lbl.Width = 100;
			lbl.Height = lbl.Height * rate;

			TextBox tbx = new TextBox();
			tb.tabsheet.Controls.Add(tbx);
			controls.Add("nick", tbx);
			tbx.Top = ltop;
			// The nickname box fills the rest of the row to the right of its fixed 100-pixel
			// label.
			tbx.Left = lbl.Left + lbl.Width + 2;
			tbx.Width = tb.tabsheet.ClientRectangle.Width - lbl.Width - 6;
			tbx.Height = tbx.Height * rate;
			ltop += tbx.Height;
		
			lbl = new Label();
			tb.tabsheet.Controls.Add(lbl);
			lbl.Text = ConfigParser.Instance.GetLangValue("[plug.SearchEm]firstname");
			lbl.Top = ltop;
			lbl.Left = 2;
			// The next rows split the width into halves, with each pair of labels above its pair
			// of boxes.
			lbl.Width = tb.tabsheet.ClientRectangle.Width / 2 - 2;
			lbl.Height = lbl.Height * rate;

			lbl = new Label();
			tb.tabsheet.Controls.Add(lbl);
			lbl.Text = ConfigParser.Instance.GetLangValue("[plug.SearchEm]lastname");
			lbl.Top = ltop;
			lbl.Left = 2 + tb.tabsheet.ClientRectangle.Width / 2;
			lbl.Width = tb.tabsheet.ClientRectangle.Width / 2 - 2;
			lbl.Height = lbl.Height * rate;

			ltop += lbl.Height;

			tbx = new TextBox();
			tb.tabsheet.Controls.Add(tbx);
			controls.Add("firstname", tbx);
			tbx.Top = ltop;
			tbx.Left = 2;
			tbx.Width = tb.tabsheet.ClientRectangle.Width / 2 - 2;
			tbx.Height = tbx.Height * rate;

			tbx = new TextBox();
			tb.tabsheet.Controls.Add(tbx);
			controls.Add("lastname", tbx);
			tbx.Top = ltop;
			tbx.Left = tb.tabsheet.ClientRectangle.Width / 2 + 2;
			tbx.Width = tb.tabsheet.ClientRectangle.Width / 2 - 4;
			tbx.Height = tbx.Height * rate;

			ltop += tbx.Height;

			lbl = new Label();
			tb.tabsheet.Controls.Add(lbl);
			lbl.Text = ConfigParser.Instance.GetLangValue("[plug.SearchEm]email");
			lbl.Top = ltop;
			lbl.Left = 2;
			lbl.Width = tb.tabsheet.ClientRectangle.Width / 2 - 2;
			lbl.Height = lbl.Height * rate;

			lbl = new Label();
			tb.tabsheet.Controls.Add(lbl);
			lbl.Text = ConfigParser.Instance.GetLangValue("[plug.SearchEm]city");
			lbl.Top = ltop;
			lbl.Left = 2 + tb.tabsheet.ClientRectangle.Width / 2;
			lbl.Width = tb.tabsheet.ClientRectangle.Width / 2 - 2;
			lbl.Height = lbl.Height * rate;

			ltop += lbl.Height;

			tbx = new TextBox();
			tb.tabsheet.Controls.Add(tbx);
			controls.Add("email", tbx);
			tbx.Top = ltop;
			tbx.Left = 2;
			tbx.Width = tb.tabsheet.ClientRectangle.Width / 2 - 2;
			tbx.Height = tbx.Height * rate;

			tbx = new TextBox();
			tb.tabsheet.Controls.Add(tbx);
			controls.Add("city", tbx);
			tbx.Top = ltop;
			tbx.Left = tb.tabsheet.ClientRectangle.Width / 2 + 2;
			tbx.Width = tb.tabsheet.ClientRectangle.Width / 2 - 4;
			tbx.Height = tbx.Height * rate;

			ltop += tbx.Height + 2;

			// The gender and age labels share a row split into thirds, and the age list sits in
			// the third column of that row.
			int c1 = tb.tabsheet.ClientRectangle.Width / 3;
			
			lbl = new Label();
			tb.tabsheet.Controls.Add(lbl);
			lbl.Text = ConfigParser.Instance.GetLangValue("[plug.SearchEm]gender");
			lbl.Top = ltop;
			lbl.Left = 2;
			lbl.Width = c1 - 2;
			lbl.Height = lbl.Height * rate;

			lbl = new Label();
			tb.tabsheet.Controls.Add(lbl);
			lbl.TextAlign = ContentAlignment.TopRight;
			lbl.Text = ConfigParser.Instance.GetLangValue("[plug.SearchEm]age");
			lbl.Top = ltop;
			lbl.Left = 2 + c1;
			lbl.Width = c1 - 2;
			lbl.Height = lbl.Height * rate;

			ComboBox cmbx = new ComboBox();
			tb.tabsheet.Controls.Add(cmbx);
			controls.Add("age", cmbx);
			cmbx.Top = ltop;
			cmbx.Left = 2 + 2*c1;
			cmbx.Width = c1 - 4;
			cmbx.Height = cmbx.Height * rate;
			// Item order must match the switch in button_StartSearch: index 0 is blank, then come
			// the ranges from 18 - 22 up to 60 - ∞.
			cmbx.Items.Add("");
			cmbx.Items.Add("18 - 22");
			cmbx.Items.Add("23 - 29");
			cmbx.Items.Add("30 - 39");
			cmbx.Items.Add("40 - 49");
			cmbx.Items.Add("50 - 59");
			cmbx.Items.Add("60 - ∞");
			cmbx.SelectedIndex = 0;

			ltop += tbx.Height;

			c1 = tb.tabsheet.ClientRectangle.Width / 3;
		
			cmbx = new ComboBox();
			tb.tabsheet.Controls.Add(cmbx);
			controls.Add("gender", cmbx);
			cmbx.Top = ltop;
			cmbx.Left = 2;
			cmbx.Width = c1 - 2;
			cmbx.Height = cmbx.Height * rate;
			// The gender index is sent as it is, so the blank item must stay first and the two
			// genders must stay in the order that result decoding maps back to gender2 and
			// gender3.
			cmbx.Items.Add("");
			cmbx.Items.Add(ConfigParser.Instance.GetLangValue("[plug.SearchEm]gender2"));
			cmbx.Items.Add(ConfigParser.Instance.GetLangValue("[plug.SearchEm]gender3"));
			cmbx.SelectedIndex = 0;

			CheckBox chx = new CheckBox();
			tb.tabsheet.Controls.Add(chx);
			controls.Add("onlsearch", chx);
			chx.Top = ltop;
			chx.Left = tb.tabsheet.ClientRectangle.Width / 2 - 3;
			chx.Width = tb.tabsheet.ClientRectangle.Width / 2 + 1;
			chx.Height = chx.Height * rate;
			chx.Text = ConfigParser.Instance.GetLangValue("[plug.SearchEm]onlyonline");

			ltop += chx.Height + 2;

			c1 = tb.tabsheet.ClientRectangle.Width / 2;
			
			Button btn = new Button();
			tb.tabsheet.Controls.Add(btn);
			btn.Text = ConfigParser.Instance.GetLangValue("[plug.SearchEm]item1");
			btn.Top = ltop;
			btn.Left = 2;
			btn.Width = c1 - 2;
			btn.Height = btn.Height * rate;
			// Start reads this tab's controls; the second button shares the menu's cancel handler.
			btn.Click += new EventHandler(this.button_StartSearch);

			btn = new Button();
			tb.tabsheet.Controls.Add(btn);
			btn.Text = ConfigParser.Instance.GetLangValue("[plug.SearchEm]item2");
			btn.Top = ltop;
			btn.Left = 2 + c1;
			btn.Width = c1 - 4;
			btn.Height = btn.Height * rate;
			btn.Click += new EventHandler(this.mSearchCancel_Click);

			// The new tab is the last one, so selecting Count - 1 shows it.
			thisform.tabControl.SelectedIndex = thisform.tabControl.Count-1;
	
		}

		/// <summary>
		/// Collects the tab's values into a parameter object and starts the search. A key missing
		/// from the table yields null, and its field keeps its default. Any exception, including
		/// one thrown in StartSearch, is logged rather than shown.
		/// </summary>
		private void button_StartSearch(object sender, EventArgs args){

			try
			{

			ICQ_Search_Params sParams = new ICQ_Search_Params();

			TextBox tbx = (TextBox)controls["nick"];
			if (tbx != null) sParams.snickname = tbx.Text;

			tbx = (TextBox)controls["firstname"];
			if (tbx != null) sParams.sfirstname = tbx.Text;

			tbx = (TextBox)controls["lastname"];
			if (tbx != null) sParams.slastname = tbx.Text;

			tbx = (TextBox)controls["email"];
			if (tbx != null) sParams.semail = tbx.Text;

			tbx = (TextBox)controls["city"];
			if (tbx != null) sParams.scity = tbx.Text;

			ComboBox cmbx = (ComboBox)controls["age"];
			if (cmbx != null)
			{
				// Maps the list index to an age pair; index 0 gives 0 and 0, which StartSearch
				// leaves out of the request.
				switch (cmbx.SelectedIndex)
				{
					case 0:
						sParams.uminage = 0;
						sParams.umaxage = 0;
						break;
					case 1:
						sParams.uminage = 18;
						sParams.umaxage = 22;
						break;
					case 2:
						sParams.uminage = 23;
						sParams.umaxage = 29;
						break;
					case 3:
						sParams.uminage = 30;
						sParams.umaxage = 39;
						break;
					case 4:
						sParams.uminage = 40;
						sParams.umaxage = 49;
						break;
					case 5:
						sParams.uminage = 50;
						sParams.umaxage = 59;
						break;
					// The open-ended range sends 10000 as its maximum.
					case 6:
						sParams.uminage = 60;
						sParams.umaxage = 10000;
						break;
				}
			}

			cmbx = (ComboBox)controls["gender"];
			if (cmbx != null){
				// Index 0, the blank item, becomes 0, which means no gender filter.
				sParams.bytegender = (byte)(cmbx.SelectedIndex);
			}
					
			CheckBox chx = (CheckBox)controls["onlsearch"];
			if (chx != null){
				sParams.bonlsearch = chx.Checked;
			}

			StartSearch(sParams);

			}
			catch (Exception e)
			{

				ConfigParser.Instance.ALog(e.Message);
			}
				
		}

	}
}
