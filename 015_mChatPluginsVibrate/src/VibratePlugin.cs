/*
 * Vibrates the device when a chat message arrives, using patterns and a device type taken from the
 * configuration. Start subscribes to the notify queue's receive event and loads the settings, and
 * Stop removes the handler again. StartConfig builds the settings section as pipe-separated rows
 * holding the two patterns and the device type. ReadConfig turns the device type into a number
 * that the handler passes with the chosen pattern to the shared Vibration object.
 */
using System.Windows.Forms;
using mChat.Core;
using mChat.Controls;
using fenlerenView = mChat.Controls.fenlerenView;

namespace mChat.Plugins.Vibrate
{
    public class VibratePlugin:mChatPlugin,mChatConfigControlPlugin
    {
        /// <summary>
        /// One instance serves every message, so a message arriving while a pattern still plays
        /// gets no vibration of its own.
        /// </summary>
        Vibration vbr = new Vibration();
        /// <summary>
        /// Patterns are space-separated tokens: 'v' switches on, 'p' switches off, and the number
        /// after the letter is the milliseconds slept.
        /// </summary>
        string _vibr_Force = "v200 p200 v200 p200 v200";
        string _vibr_Standart = "v30";
        string _vibratetype = "HTC";
        int _i_led = 1;

        public VibratePlugin()
        {
        }

        #region mChatPlugin interface
        public void Start()
        {
            Global.NotifyQueue.OnReceiveMessage += new mChatEvent(NotifyQueue_OnReceiveMessage);
            ReadConfig();
        }

        public string Name()
        {
            return "Vibrate on inc. msg";
        }


        public void Stop()
        {
            // Removing a freshly created delegate works because delegates compare equal by target
            // and method.
            Global.NotifyQueue.OnReceiveMessage -= new mChatEvent(NotifyQueue_OnReceiveMessage);
        }
        
 #endregion

        #region mChatConfigControlPlugin
        public fenlerenViewTreeSettings_Section StartConfig(fenlerenTab tabControl)
        {
            fenlerenViewTreeSettings_Section settings = new fenlerenViewTreeSettings_Section();
            settings.name = ConfigParser.Instance.GetLangValue("[plug.vibrate]Vibrate");
            // Each row takes its value from the current field, so it shows the stored settings
            // only once ReadConfig has run.
            settings.value = new string[]{
                settings.name + "|" +"vibration_config_Force" + "|" + "[plug.vibrate]Force" +"|60|2|"+_vibr_Force,
                settings.name + "|" +"vibration_config_Standart" + "|" + "[plug.vibrate]Standart" +"|60|2|"+_vibr_Standart,
                ConfigParser.Instance.ConstructCItem(settings.name, "", "[plug.vibrate]paramstring", 1,fenlerenView.fenlerenViewControlTypes.fenlerenVC_ONSELECTACTIVATE, ""),
                settings.name + "|" +"vibration_type" + "|" + "[plug.vibrate]vtype" +"|30|3|"+_vibratetype+"|HTC|Toshiba G900|Samsung|Samsung6"
            };

            return settings;
        }


        public fenlerenViewTreeSettings_Section MinimalConfig()
        {
            fenlerenViewTreeSettings_Section settings = new fenlerenViewTreeSettings_Section();
            return settings;
        }


        public void ReadConfig()
        {
            _vibr_Force = ConfigParser.Instance.ReadConfigValue("vibration_config_Force",  _vibr_Force);
            _vibr_Standart = ConfigParser.Instance.ReadConfigValue("vibration_config_Standart", _vibr_Standart);
            _vibratetype = ConfigParser.Instance.ReadConfigValue("vibration_type", _vibratetype);
            // Toshiba G900 gives 0, Samsung gives 2 and Samsung6 gives 6. HTC and any unknown name
            // give 1. Vibration plays a sound for 2 and toggles that LED number for 0, 1 and 6.
            switch (_vibratetype)
            {
                case "Toshiba G900":
                    _i_led = 0;
                    break;
                case "Samsung":
                    _i_led = 2;
                    break;
                case "Samsung6":
                    _i_led = 6;
                    break;
                default:
                    _i_led = 1;
                    break;
            }
        }


        public void CloseConfig()
        {

        }

        void NotifyQueue_OnReceiveMessage(object eventdata)
        {
            // The flag is read on every message, so switching it takes effect without a restart.
            // It defaults to enabled.
            if(!ConfigParser.Instance.ReadBoolValue("vibration_enabled",true))
                return;
            
            mChatMessage msg = (mChatMessage)eventdata;
            // Silent messages are skipped, Standart gets the short pattern, and every other
            // notification type gets the Force pattern.
            if(msg.InterfaceNotification==mChatMessageNotificationType.Silent)return;
            string vdata;
            if (msg.InterfaceNotification == mChatMessageNotificationType.Standart)
                vdata = _vibr_Standart;
            else
                vdata = _vibr_Force;

            vbr.Vibrate(vdata,_i_led);
        }
 #endregion
    }
}
