using System;

namespace BraroTec.Peldarel.Imaging
{
	/// <summary>
	/// Provides access to a high-resolution, 64-bit timer.
	/// </summary>
	/// <threadsafety static="true" instance="true"/>
	/// <seealso cref="System.DateTime" />
	/// <seealso cref="System.TimeSpan" />
	/// <seealso href="http://support.microsoft.com/default.aspx?scid=kb;en-us;172338">
	/// Microsoft: Q172338 - Using High-Resolution Performance Counters</seealso>
	/// <seealso cref="System.Diagnostics.Stopwatch"/>
	/// <seealso cref="System.DateTime"/>
	/// <seealso cref="System.Diagnostics.Stopwatch"/>
	/// <seealso cref="System.TimeSpan"/>
	public class HiResTimer
	{
		/// <summary>
		/// The performance counter is used only when the frequency query succeeds and does not
		/// report 1000 Hz; otherwise Value falls back on Environment.TickCount.
		/// </summary>
		private bool isPerfCounterSupported = false;
		private Int64 frequency = 0;
		private Int64 startValue = 0;
		private Int64 stopValue = 0;
		// Native library with QueryPerformanceCounter().
		private const string lib = "Kernel32.dll";
		[System.Runtime.InteropServices.DllImport(lib)]
		private static extern int QueryPerformanceCounter(ref Int64 count);
		[System.Runtime.InteropServices.DllImport(lib)]
		private static extern int QueryPerformanceFrequency(ref Int64 frequency);
		public HiResTimer()
		{
			// Dynamically obtain timer characteristics
			int highResolutionExists;
			// QueryPerformanceFrequency returns nonzero on success and writes the counter rate in
			// ticks per second into frequency.
			highResolutionExists = QueryPerformanceFrequency(ref frequency);
			if (highResolutionExists != 0 && (frequency != 1000))
				isPerfCounterSupported = true;
			else
				frequency = 1000;	// tick count resolution
		} // end HiResTimer

		/// <summary>
		/// Get the timer frequency in hertz (ticks per second).
		/// </summary>
		public Int64 Frequency
		{
			get { return frequency; }
		}

		/// <summary>
		/// Get the timer's current value in ticks.
		/// </summary>
		public Int64 Value
		{
			get
			{
				Int64 ticks = 0;

				// Both branches return ticks at the rate given by Frequency, so every reading is
				// in the same unit.
				if (isPerfCounterSupported)
				{
					// Retrieve high-resolution performance counter
					QueryPerformanceCounter(ref ticks);
					return ticks;
				}
				else
				{	// Fall back on millisecond tick count
					// Environment.TickCount is a 32-bit value that wraps, so differences over a
					// wrap point come out wrong on this path.
					return System.Environment.TickCount;
				}
			} // end get
		} // end Value

		/// <summary>
		/// Record the starting time of the timer.
		/// </summary>
		public void Start()
		{
			startValue = Value;
		}

		/// <summary>
		/// Record the time at which the timer was stopped (but not shut off).
		/// </summary>
		public void Pause()
		{
			// Pause and Stop both only record stopValue; startValue is left as it was, so Time
			// still measures from the last Start.
			stopValue = Value;
		}

		/// <summary>
		/// Record the time at which the timer was stopped.
		/// </summary>
		public void Stop()
		{
			stopValue = Value;
		}

		/// <summary>
		/// Get/calculate the timer's elapsed time in seconds.
		/// </summary>
		public double Time
		{
			// Time comes from the recorded start and stop values and does not read the counter, so
			// calling it before Stop yields stopValue minus startValue with stopValue still 0.
			get { return SecondsSinceStart(stopValue); }
		}

		private double SecondsSinceStart(Int64 time)
		{
			// Elapsed seconds are the tick difference over the rate; for example 3,000,000 ticks
			// at 10,000,000 Hz give 0.3 s.
			return (double)(time - startValue) / Frequency;
		}

		/// <summary>
		/// Combine the functionality of Stop and Start: shorthand sequential way
		/// of retrieving elapsed time.
		/// </summary>
		public double StopStartTime()
		{
			double Interval = 0;
			// Stop runs before Time is read, and startValue moves only afterwards, so the interval
			// covers the previous Start up to this call.
			Stop();
			Interval = Time;
			// The next interval begins exactly where this one ended, with no gap between
			// consecutive lap readings.
			startValue = stopValue;
			return Interval;
		}

		/// <summary>
		/// Get/calculate the current elapsed time in seconds.
		/// </summary>
		public double GetCurrentTime()
		{
		    // This reads the counter now and leaves stopValue untouched.
		    return SecondsSinceStart(Value);
		}
	} // end HiResTimer class
}
