using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using mChat.Controls.fenlerenView;
using mChat.Core;
using mChat.Interface;
using Xunit;

namespace mChat.Tests
{
	/// <summary>The chat tab in both views: open, send, receive, keys, smileys, close, restart.</summary>
	public class ChatTests
	{
		/// <summary>
		/// A connected "ICQ" protocol as the tests need one: it keeps what it is asked to send and
		/// answers an info request with the contact's data.
		/// </summary>
		class Proto : mChatProtocolPlugin
		{
			public List<mChatMessage> Sent = new List<mChatMessage>();
			public Proto()
			{
				Global.InstalledProtocols["ICQ"] = this;
				Global.NotifyQueue.OnOutgoingMessage += m => Sent.Add((mChatMessage)m);
			}
			public void RequestInfo(ContactItem ci)
			{
				mChatMessage m = Msg(ci, "", mChatMessageType.info);
				m.info.nickname = ci.DisplayName;
				m.info.city = "Springfield";
				Global.NotifyQueue.onIncomingMessage(m);
			}
			public string GetProtocolID() { return "ICQ"; }
			public bool Connected() { return true; }
			public void Start() { }
			public void Stop() { }
			public string Name() { return "ICQ"; }
			public void Connect() { }
			public void SrvDisconnect(bool normal) { }
			public void SaveContact(ContactItem ci) { }
			public void RemoveContact(ContactItem ci) { }
			public void RequestAuth(ContactItem ci, string reason) { }
			public void SendAuthReply(ContactItem ci, string reason, bool grant) { }
		}

		static mChatMessage Msg(ContactItem from, string text, mChatMessageType type)
		{
			mChatMessage m = new mChatMessage();
			m.frommsg = from;
			m.msgtext = text;
			m.type = type;
			m.protocol = "ICQ";
			m.info = new mChatContactInfo();
			m.info.ci = from;
			m.info.StatusText = text;
			return m;
		}

		/// <summary>Raises an incoming message from another thread, as a protocol's socket does.</summary>
		static void Receive(mChatMessage m)
		{
			Thread t = new Thread(() => Global.NotifyQueue.onIncomingMessage(m));
			t.Start();
			while (t.IsAlive)
				Application.DoEvents();
			Application.DoEvents();
		}

		static TestApp App(params string[] plugins)
		{
			TestApp app = new TestApp(plugins);
			File.WriteAllLines(app.Dir + "contacts.cdb", new[] { ";111;Ann;0", ";222;Carl;0" });
			return app;
		}

		static ContactItem Ann { get { return Global.Contacts.Find("ICQ:111"); } }
		static ContactIFace Face(ContactItem ci) { return (ContactIFace)ci["interface"]; }

		/// <summary>Selects the contact in the list and clicks Message.</summary>
		static ContactIFace Open(gsForm form, ContactItem ci)
		{
			form.tabControl.SelectedIndex = 0;
			form.twContactList.SelectedNode = Face(ci).node;
			Ui.Click(form, "Message");
			return Face(ci);
		}

		static void Send(gsForm form, ContactIFace ii, string text)
		{
			ii.stb.Text = text;
			Ui.Click(form, "Message");
		}

		/// <summary>Exits through the menu, saves the configuration as Main does, and starts again.</summary>
		static gsForm Restart(TestApp app)
		{
			app.Form.tabControl.SelectedIndex = 0;
			Ui.Answer(DialogResult.Yes, () => Ui.Click(app.Form, "Menu", "Close"));
			ConfigParser.Instance.Save();
			Global.RegisteredDialogs = new mChatDialogs();
			Global.NotifyQueue = new mChatNotifyQueue();
			Global.Plugins = new mChatPlugins();
			Global.Contacts = new ContactList();
			Global.InstalledProtocols = new System.Collections.Hashtable();
			ConfigParser.Instance.Load();
			return app.Start();
		}

		static fenlerenView Log(ContactIFace ii) { return (fenlerenView)ii.dialog.messagelog.getControl(); }
		static ExtControls.ChatControl Chat(ContactIFace ii) { return (ExtControls.ChatControl)ii.dialog.messagelog.getControl(); }

		static void Invoke(Control c, string method, EventArgs e)
		{
			typeof(Control).GetMethod(method, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(c, new object[] { e });
			Application.DoEvents();
		}

		/// <summary>Presses and releases at x, y, as a tap on the device does.</summary>
		static void Tap(Control c, int x, int y)
		{
			Invoke(c, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, x, y, 0));
			Invoke(c, "OnClick", EventArgs.Empty);
		}

		/// <summary>A grid that keeps the cell its last paint showed as current.</summary>
		class Grid : ExtControls.DrawGrid
		{
			public Point Current = new Point(-1, -1);
			protected override void OnSmileChange_IxriLor(int col, int row) { Current = new Point(col, row); }
		}

		[Fact]
		public void OpenBuildsATabWithNameIconLogAndInput()
		{
			using (TestApp app = App())
			{
				gsForm form = app.Start();
				ContactIFace ii = Open(form, Ann);
				Assert.Equal(2, form.tabControl.Count);
				Assert.Equal(1, form.tabControl.SelectedIndex);
				Assert.Equal("Ann", ii.tb.Text);
				Assert.Equal(Ann.ImageIndex + (int)mChatProtocolStatus.Offline, ii.tb.ImageIndex);
				Assert.IsType<fenlerenDefaultDialog>(ii.dialog.messagelog);
				Assert.Equal(Log(ii).Bottom, ii.stb.Top);
				Assert.True(ii.stb.Multiline && ii.stb.Height > 2 * ii.stb.Font.Height);
				Assert.Equal("default", ConfigParser.Instance["interface_viewstyle_current"]);
			}
		}

		[Fact]
		public void SendGoesToTheProtocolAndShowsWhenEchoed()
		{
			using (TestApp app = App())
			{
				Proto proto = new Proto();
				gsForm form = app.Start();
				ContactIFace ii = Open(form, Ann);
				Send(form, ii, "hello");
				mChatMessage sent = Assert.Single(proto.Sent);
				Assert.Same(Ann, sent.tomsg);
				Assert.Equal("You", sent.frommsg.DisplayName);
				Assert.Equal(mChatMessageDirection.SendMessage, sent.direction);
				Assert.NotEqual("", sent.msgtime);
				Assert.Equal("", ii.stb.Text);
				Assert.Same(sent, Assert.Single(Log(ii).Items).Message);
				Ui.Click(form, "Message");
				Assert.Single(proto.Sent);
			}
		}

		[Fact]
		public void ReceiveMarksAnUnseenTabUnreadUntilSelected()
		{
			using (TestApp app = App())
			{
				new Proto();
				ConfigParser.Instance["interface_sound_enable_mess"] = "True";
				gsForm form = app.Start();
				Receive(Msg(Ann, "hi", mChatMessageType.MESSAGE));
				ContactIFace ii = Face(Ann);
				Assert.Equal(0, form.tabControl.SelectedIndex);
				Assert.Equal("hi", Assert.Single(Log(ii).Items).Message.msgtext);
				Assert.True(ii.tb.FlashEnable);
				Assert.Equal(46, ii.tb.ImageIndex);
				Assert.Equal(46, ii.node.ImageIndex);
				Assert.True(Ui.Item(Ui.Item(Ui.Item(form.Menu, "Menu"), "Screens"), "Ann").Checked);
				Assert.Contains("sound " + app.Dir + "in_msg.wav", File.ReadAllText(app.Dir + "mChat.log"));
				Assert.DoesNotContain("not played", File.ReadAllText(app.Dir + "mChat.log"));

				Ui.Click(form, "Menu", "Screens", "Ann");
				Assert.False(ii.tb.FlashEnable);
				Assert.False(Ann.nsave.AsBool("Unread"));
				Assert.Equal(Ann.ImageIndex, ii.tb.ImageIndex);
				Receive(Msg(Ann, "again", mChatMessageType.MESSAGE));
				Assert.False(ii.tb.FlashEnable);

				Ui.Click(form, "Menu", "Contact", "Info");
				Assert.Contains("City: Springfield", Log(ii).Items[2].Text);
			}
		}

		[Fact]
		public void KeysScrollAndSwitchTabsEditCopiesAndPastes()
		{
			using (TestApp app = App())
			{
				gsForm form = app.Start();
				ContactIFace ii = Open(form, Ann);
				for (int i = 0; i < 40; i++)
					Global.NotifyQueue.onIncomingMessage(Msg(Ann, "line " + i, mChatMessageType.MESSAGE));
				int end = Log(ii).ScrollBar.Value;
				Assert.True(end > 0);
				Ui.Key(ii.stb, Keys.Up);
				Assert.Equal(end - 1, Log(ii).ScrollBar.Value);
				Ui.Key(ii.stb, Keys.Down);
				Assert.Equal(end, Log(ii).ScrollBar.Value);

				Log(ii).ScrollBar.Value = 0;
				Invoke(Log(ii), "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0));
				Ui.Click(form, "Menu", "Edit", "Copy");
				Assert.Equal("line 0", Clipboard.GetText());
				Ui.Click(form, "Menu", "Edit", "Paste");
				Assert.Equal("line 0", ii.stb.Text);

				Ui.Key(ii.stb, Keys.F3);
				Assert.Equal(0, form.tabControl.SelectedIndex);
			}
		}

		[Fact]
		public void SmileyChosenInTheGridGoesIntoTheInput()
		{
			using (TestApp app = App())
			{
				gsForm form = app.Start();
				ContactIFace ii = Open(form, Ann);
				Ui.Click(form, "Menu", "Edit", "Smiles");
				Control grid = form.cPanel.Controls[0];
				Ui.Key(grid, Keys.Right);
				Ui.Click(form, "Ok");
				Assert.Equal(";-)", ii.stb.Text);
				Assert.True(form.tabControl.Visible);

				Ui.Click(form, "Menu", "Edit", "Smiles");
				Ui.Key(form.cPanel.Controls[0], Keys.Right);
				Invoke(form.cPanel.Controls[0], "OnKeyPress", new KeyPressEventArgs('\r'));
				Assert.Equal(";-):-(", ii.stb.Text);
				Assert.Equal("mChat MSP beta", form.Text);
			}
		}

		[Fact]
		public void CloseAsksForUnsentTextAndAReopenBuildsItAnew()
		{
			using (TestApp app = App())
			{
				gsForm form = app.Start();
				ContactIFace ii = Open(form, Ann);
				ImgsChatDialogControl log = ii.dialog.messagelog;
				ii.stb.Text = "draft";
				Assert.Equal("The message is not sent. Close anyway?", Ui.Answer(DialogResult.No, () => Ui.Click(form, "Menu", "Close")));
				Assert.Equal(2, form.tabControl.Count);
				Ui.Answer(DialogResult.Yes, () => Ui.Click(form, "Menu", "Close"));
				Assert.Equal(1, form.tabControl.Count);
				Assert.True(log.getControl().IsDisposed);

				Open(form, Ann);
				Assert.Equal(2, form.tabControl.Count);
				Assert.NotSame(log, ii.dialog.messagelog);
				Assert.Equal("", ii.stb.Text);
			}
		}

		[Fact]
		public void OpenChatsAreReopenedAfterARestart()
		{
			using (TestApp app = App())
			{
				gsForm form = app.Start();
				Open(form, Global.Contacts.Find("ICQ:222"));
				Open(form, Ann);
				form = Restart(app);
				Assert.Equal("ICQ:222;ICQ:111", ConfigParser.Instance["SAVEDIALOGS_UINS"]);
				Assert.Equal(3, form.tabControl.Count);
				Assert.Equal("Carl", form.tabControl.GetItem(1).Text);
				Assert.Equal(0, form.tabControl.SelectedIndex);
			}
		}

		[Fact]
		public void SaveDialogsPluginReopensChatsOnItsOwn()
		{
			using (TestApp app = App("SaveDialogs"))
			{
				ConfigParser.Instance["interface_Saves_opened_dialogs"] = "False";
				gsForm form = app.Start();
				Open(form, Ann);
				form = Restart(app);
				Assert.Equal("ICQ:111", ConfigParser.Instance["SAVEDIALOGS_UINS"]);
				Assert.Equal(2, form.tabControl.Count);
				Assert.Equal("Ann", form.tabControl.GetItem(1).Text);
			}
		}

		[Fact]
		public void NewChatIsRegisteredAndUsedAsTheViewStyle()
		{
			using (TestApp app = App("Chat"))
			{
				new Proto();
				ConfigParser.Instance["interface_viewstyle_current"] = "New Chat";
				ConfigParser.Instance["newchat_sel_message"] = "True";
				gsForm form = app.Start();
				Assert.True(Global.RegisteredDialogs.Values.ContainsKey("New Chat"));
				Assert.Equal("9", ConfigParser.Instance["newchat_font_size"]);
				ContactIFace ii = Open(form, Ann);
				ExtControls.ChatControl chat = Chat(ii);
				// An empty chat has no current message, so Copy copies nothing.
				Ui.Click(form, "Menu", "Edit", "Copy");
				Assert.Equal(-1, chat.CurrentIndex);
				Send(form, ii, "hello :-)");
				Receive(Msg(Ann, "yo", mChatMessageType.MESSAGE));
				Receive(Msg(Ann, "Ann is away", mChatMessageType.statusChanged));
				Assert.Equal(3, chat.Count);
				Assert.Equal(2, chat.CurrentIndex);

				Ui.Key(ii.stb, Keys.Up);
				Assert.Equal(1, chat.CurrentIndex);
				Ui.Click(form, "Menu", "Edit", "Copy");
				Assert.EndsWith("yo", Clipboard.GetText().TrimEnd());
				Ui.Key(ii.stb, Keys.Up);
				Ui.Key(ii.stb, Keys.Up);
				Assert.Equal(0, chat.CurrentIndex);
			}
		}

		[Fact]
		public void NewChatSettingsAreSavedAndReappliedToOpenChats()
		{
			using (TestApp app = App("Chat"))
			{
				ConfigParser.Instance["interface_viewstyle_current"] = "New Chat";
				gsForm form = app.Start();
				ContactIFace ii = Open(form, Ann);
				Ui.Click(form, "Menu", "Fast options", "Options");
				Ui.Click(form, "Menu", "New Chat");
				Control sheet = null;
				foreach (Control c in form.Controls)
					if (c is mChat.Controls.fenlerenTab && c != form.tabControl)
						sheet = ((mChat.Controls.fenlerenTab)c).Selected.tabsheet;
				((ComboBox)sheet.Controls[0]).SelectedIndex = 2;
				// A size typed in the tree's editor stays when the next tap is on a row without one.
				ExtControls.PropertyTree tree = (ExtControls.PropertyTree)sheet.Controls[2];
				int h = tree.DefaultRowHeight + 1;
				Tap(tree, 4, h / 2);
				Tap(tree, tree.Width - tree.ScrollBarWidth - 4, h + h / 2);
				tree.Controls[2].Text = "12";
				Tap(tree, 4, 2 * h + h / 2);
				Ui.Click(form, "Ok");
				Assert.Equal("12", ConfigParser.Instance["newchat_font_size"]);
				Assert.Equal("True", ConfigParser.Instance["newchat_show_nick"]);
				Assert.Equal("False", ConfigParser.Instance["newchat_use_smiles"]);
				Assert.Contains("newchat_show_nick=True", File.ReadAllText(app.Dir + "mChat.config"));
				Assert.Equal(ConfigParser.Instance["newchat_text_color"],
					Chat(ii).ColorValues[ExtControls.ChatColorType.DefaultText].ToArgb().ToString());
				Assert.Equal(255, Chat(ii).ColorValues[ExtControls.ChatColorType.IncomingBack].A);
				Assert.True(Convert.ToInt32(ConfigParser.Instance["newchat_inc_back_color"]) < 0);
			}
		}

		[Fact]
		public void GridCursorStaysOnTheLastCellWhenRowsAndColumnsGo()
		{
			using (Grid grid = new Grid())
			using (Bitmap b = new Bitmap(400, 300))
			using (Graphics g = Graphics.FromImage(b))
			{
				grid.Size = b.Size;
				for (int i = 0; i < 9; i++)
				{
					Ui.Key(grid, Keys.Down);
					Ui.Key(grid, Keys.Right);
				}
				grid.RowCount = 5;
				grid.ColCount = 3;
				Invoke(grid, "OnPaint", new PaintEventArgs(g, new Rectangle(Point.Empty, b.Size)));
				Assert.Equal(new Point(2, 4), grid.Current);
			}
		}

		[Fact]
		public void NewChatSelectsTextOnlyWhilePressed()
		{
			using (TestApp app = App("Chat"))
			{
				ConfigParser.Instance["interface_viewstyle_current"] = "New Chat";
				gsForm form = app.Start();
				ContactIFace ii = Open(form, Ann);
				Global.NotifyQueue.onIncomingMessage(Msg(Ann, "some words to select here", mChatMessageType.MESSAGE));
				ExtControls.ChatControl chat = Chat(ii);
				Invoke(chat, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 10, 8, 0));
				Invoke(chat, "OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, 120, 8, 0));
				Assert.Null(chat.GetSelectedText());
				Invoke(chat, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, 120, 8, 0));
				Invoke(chat, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 120, 8, 0));
				Assert.NotNull(chat.GetSelectedText());
			}
		}
	}
}
