/*
 * While started, handles every incoming message from the shared notify queue: when the sender is
 * flagged AutoAdded, it sets the message's status flags, drops that sender from the global
 * contacts and logs the refusal.
 */
using System.Collections.Generic;
using mChat.Core;

namespace mChat.Plugins.OnlyCLMessages
{
    public class OnlyCLMessagesPlugin : mChatPlugin
    {
        public OnlyCLMessagesPlugin()
        {

        }
        public void Start()
        {
            mChat.Core.Global.NotifyQueue.OnIncomingMessage += new mChatEvent(NotifyQueue_OnIncomingMessage);
        }

        public void Stop()
        {
            // A fresh delegate still detaches the one added in Start, since delegates match by
            // target and method.
            mChat.Core.Global.NotifyQueue.OnIncomingMessage -= new mChatEvent(NotifyQueue_OnIncomingMessage);
        }

        public string Name()
        {
            return "Accept messages only from CL";
        }

        void NotifyQueue_OnIncomingMessage(object eventdata)
        {
            mChatMessage msg = (mChatMessage)eventdata;

            // Messages from senders without this option are left untouched.
            if (msg.frommsg.options.AsBool("AutoAdded"))
            {
                msg.ShowStatus = true;
                msg.SendStatus = true;
                Global.Contacts.Remove(msg.frommsg);

                ConfigParser.Instance.Log("refuse message from " + msg.frommsg.ID);
            }
        }
    }
}
