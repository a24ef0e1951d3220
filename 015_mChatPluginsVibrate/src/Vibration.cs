/*
 * Plays a vibration pattern on a background thread so the caller returns at once. Vibrate stores
 * the split pattern and LED number, then starts StartVibration. That method toggles the LED for 0,
 * 1 and 6, plays the "*vibrate*" sound for 2, and clears the busy flag when done.
 */
using System;
using System.Threading;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using OpenNETCF.WindowsCE.Forms;
namespace mChat.Plugins.Vibrate
{
    public class Vibration
    {
        private string[] _vdata;
        private Thread trd;
        private bool _vibrating=false;
        int _led = 1;
        [DllImport("aygshell.dll", SetLastError=true)]
        static extern uint SndPlaySync(string pszSoundFile, int dwFlags);

        public Vibration()
        {
        }

        public void Vibrate(string vdata,int led)
        {
            // A call made during playback is dropped, not queued.
            if (_vibrating) return;
            _led = led;
            if (vdata == String.Empty) return;
            _vdata = vdata.Split(' ');
            if (_vdata.Length > 0)
            {
                trd = new Thread(StartVibration);
                // The flag is set before the thread starts, so a call right after this one already
                // sees it.
                _vibrating = true;
                trd.Start();
            }
        }

        private void StartVibration()
        {
            switch (_led)
            {
                case 0:
                    vibrate_led();
                    break;
                case 1:
                    vibrate_led();
                    break;
                case 2:
                    SndPlaySync("*vibrate*", 0);
                    break;
                case 6:
                    vibrate_led();
                    break;
                default:
                    break;
            }
            lock (this)
            {
                _vibrating = false;
            }
        }

        private void vibrate_led()
        {
            Led oLed = new Led();
            int s;
            foreach (string vib in _vdata)
            {
                // Each token needs a leading letter and a number after it; one without, such as
                // "v" alone, "vx" or the empty token between two spaces, is skipped.
                if (vib.Length == 0 || !Int32.TryParse(vib.Substring(1), out s))
                    continue;
                // For "v200 p200" the LED goes on, 200 ms pass, it goes off, and another 200 ms
                // pass. A token with any other letter only sleeps.
                if (vib[0] == 'v')
                {
                    oLed.SetLedStatus(_led, Led.LedState.On);
                }
                if (vib[0] == 'p')
                {
                    oLed.SetLedStatus(_led, Led.LedState.Off);
                }
                Thread.Sleep(s);
            }
            // Switching off at the end keeps a pattern that ends on a 'v' token from leaving the
            // LED on.
            oLed.SetLedStatus(_led, Led.LedState.Off);
        }
    }
}
