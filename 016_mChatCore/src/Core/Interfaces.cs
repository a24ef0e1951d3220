using System.Drawing;
using System.Windows.Forms;
using mChat.Controls;

namespace mChat.Core
{
	public delegate void mChatEvent(object eventdata);

	public delegate ImgsChatDialogControl fenlerenDialogCreate(ContactItem owner);

	/// <summary>
	/// A plugin: a public class in Plugins/mChat.Plugins.*.dll, created and started by the loader.
	/// </summary>
	public interface mChatPlugin
	{
		void Start();
		void Stop();
		string Name();
	}

	public interface mChatProtocolPlugin : mChatPlugin
	{
		string GetProtocolID();
		bool Connected();
		void Connect();
		void SrvDisconnect(bool normal);
		void SaveContact(ContactItem ci);
		void RemoveContact(ContactItem ci);
		void RequestInfo(ContactItem ci);
		void RequestAuth(ContactItem ci, string reason);
		void SendAuthReply(ContactItem ci, string reason, bool grant);
	}

	/// <summary>
	/// A plugin with settings. StartConfig returns the rows it adds to the settings tree, or null
	/// when it builds its own tab on tabControl instead.
	/// </summary>
	public interface mChatConfigControlPlugin
	{
		fenlerenViewTreeSettings_Section StartConfig(fenlerenTab tabControl);
		void ReadConfig();
		void CloseConfig();
	}

	public interface mChatModuleInfo
	{
		string GetModuleInfo();
		bool OverrideBackground { get; }
	}

	/// <summary>
	/// A chat log view put on a contact's tab.
	/// </summary>
	public interface ImgsChatDialogControl
	{
		void InitControl(Rectangle rect);
		Control getControl();
		void AddMessage(mChatMessage msg);
		void AddMessage(string msg, mChatMessageType type);
		void Clear();
		string SelectedText { get; set; }
		void ScrollToMessage(int msg);
		void ScrollView(fenlerenChatDialogScrollDirection dir);
	}
}
