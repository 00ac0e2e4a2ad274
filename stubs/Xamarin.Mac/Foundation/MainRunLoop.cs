// Stand-in for Xamarin.Mac's Foundation (macOS only; not this product's code): the main thread's run loop.
// Work sent with BeginInvokeOnMainThread runs here in order; standard input is the loop's input source, read one
// line at a time (NSApplication hands each line to the page, NSOpenPanel takes one as the chosen folder).
using System;
using System.Collections.Generic;
using System.Threading;

namespace Foundation
{
	internal static class MainRunLoop
	{
		private static readonly object Gate = new object();
		private static readonly Queue<Action> Work = new Queue<Action>();
		private static readonly Queue<string> Lines = new Queue<string>();
		private static bool _inputStarted;
		private static bool _inputEnded;
		private static bool _stopped;

		internal static void Post(Action action)
		{
			lock (Gate)
			{
				Work.Enqueue(action);
				Monitor.PulseAll(Gate);
			}
		}

		/// <summary>The next line of standard input, waiting for it; null once input has ended.</summary>
		internal static string NextLine()
		{
			lock (Gate)
			{
				StartInput();
				while (Lines.Count == 0 && !_inputEnded)
				{
					Monitor.Wait(Gate);
				}
				return Lines.Count > 0 ? Lines.Dequeue() : null;
			}
		}

		/// <summary>
		/// Runs posted work first, then hands each input line to onLine, until Stop. Once input has ended and nothing
		/// has come for a second, calls onIdle.
		/// </summary>
		internal static void Run(Action<string> onLine, Action onIdle)
		{
			var lastWork = DateTime.UtcNow;
			lock (Gate)
			{
				_stopped = false;
				StartInput();
			}
			while (true)
			{
				Action next = null;
				lock (Gate)
				{
					if (_stopped)
					{
						return;
					}
					if (Work.Count > 0)
					{
						next = Work.Dequeue();
					}
					else if (Lines.Count > 0)
					{
						var line = Lines.Dequeue();
						next = () => onLine(line);
					}
					else if (_inputEnded && DateTime.UtcNow - lastWork >= TimeSpan.FromSeconds(1))
					{
						next = onIdle;
					}
					else
					{
						Monitor.Wait(Gate, 100);
					}
				}
				if (next != null)
				{
					next();
					lastWork = DateTime.UtcNow;
				}
			}
		}

		internal static void Stop()
		{
			lock (Gate)
			{
				_stopped = true;
				Monitor.PulseAll(Gate);
			}
		}

		private static void StartInput()
		{
			if (_inputStarted)
			{
				return;
			}
			_inputStarted = true;
			new Thread(() =>
			{
				string line;
				while ((line = Console.In.ReadLine()) != null)
				{
					lock (Gate)
					{
						Lines.Enqueue(line);
						Monitor.PulseAll(Gate);
					}
				}
				lock (Gate)
				{
					_inputEnded = true;
					Monitor.PulseAll(Gate);
				}
			}) { IsBackground = true, Name = "Standard input" }.Start();
		}
	}
}
