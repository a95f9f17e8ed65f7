/*
 * Times intervals in milliseconds with Environment.TickCount and keeps the shortest and longest
 * seen. Start is ignored while already running. End records and returns the elapsed time, or the
 * previous result (0 at first) when not running. MinDuration stays Int32.MaxValue until the first
 * End.
 */
using System;

namespace fi.zenleren.EMVLumoUtil
{
	/// <summary>
	/// Summary description for Clocking.
	/// </summary>
	public class Clocking
	{
		private bool running = false;
		private int lastDuration = 0;
		private int startTick = 0;
		private int maxDuration = 0;
		private int minDuration = Int32.MaxValue;
		public Clocking()
		{
		}
		public void Start()
		{
			if(!running) {
				running = true;
				startTick = Environment.TickCount;
			}
		}

		public int End()
		{
			if(running) {
				lastDuration = Environment.TickCount - startTick;
				if(lastDuration<minDuration) minDuration = lastDuration;
				if(lastDuration>maxDuration) maxDuration = lastDuration;
				running = false;
			}
			return lastDuration;
		}

		public int MinDuration
		{
			get { return minDuration; }
			set { minDuration = value; }
		}
		public int MaxDuration
		{
			get { return maxDuration; }
			set { maxDuration = value; }
		}
	}
}
