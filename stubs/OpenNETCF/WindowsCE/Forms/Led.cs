// Stand-in for OpenNETCF.WindowsCE.Forms.Led (OpenNETCF Smart Device Framework): the device's
// notification LEDs and vibrator. There is no such device here, so every change is only recorded in
// Led.Log, where a test can read it.
using System;
using System.Collections.Generic;

namespace OpenNETCF.WindowsCE.Forms
{
	public class Led
	{
		public enum LedState
		{
			Off,
			On,
			Blink
		}

		/// <summary>
		/// One recorded call of SetLedStatus.
		/// </summary>
		public struct LogEntry
		{
			public readonly int			Led;
			public readonly LedState	State;
			public readonly DateTime	Time;

			public LogEntry(int led, LedState state, DateTime time)
			{
				Led		= led;
				State	= state;
				Time	= time;
			}
		}

		private static List<LogEntry> log = new List<LogEntry>();

		public Led()
		{
		}

		/// <summary>
		/// Sets LED number led (the vibrator is one of them on most devices) to state.
		/// </summary>
		public void SetLedStatus(int led, LedState state)
		{
			lock(log)
			{
				log.Add(new LogEntry(led, state, DateTime.Now));
			}
		}

		/// <summary>
		/// A copy of every change recorded so far, oldest first.
		/// </summary>
		public static LogEntry[] Log
		{
			get
			{
				lock(log)
				{
					return log.ToArray();
				}
			}
		}

		public static void ClearLog()
		{
			lock(log)
			{
				log.Clear();
			}
		}
	}
}
