/*
 * Polls a provisioning check on a background thread while the calling thread runs a user-facing
 * action, then waits for the polling to finish. The two ManualResetEvents coordinate the threads:
 * one asks the loop to stop, and the other reports that it has ended. The loop ends as soon as the
 * check returns anything other than NotProvisioned, or when a stop is requested. If the result is
 * Provisioned, the completion callback runs on the monitor thread before the finished event is
 * set, and Outcome holds the last result.
 */
using System;
using System.Threading;
using Dalvabex.Common.Infrastructure;
using Dalvabex.Common.Infrastructure.Logging;

namespace ui.brain.Helpers
{
	public class DeviceProvisionedMonitor
	{
		#region Public Properties

		public HasBeenProvisionedOutcome Outcome { get { return _outcome; } }
		#endregion
		#region Private Fields
		private ManualResetEvent _stopMonitoring = new ManualResetEvent(false);
		private ManualResetEvent _monitoringStopped = new ManualResetEvent(false);
		private Action _entertainUserWhileMonitorThreadIsMonitoringAction;
		private Action _onDeviceProvisionedAction;
		private Func<HasBeenProvisionedOutcome> _checkDeviceHasBeenProvisioned;
		/// <summary>
		/// Used as a WaitOne timeout, so it is in milliseconds.
		/// </summary>
		private int _checkInterval ;
		private HasBeenProvisionedOutcome _outcome = HasBeenProvisionedOutcome.NotProvisioned;

		#endregion

		#region Contructors
		public DeviceProvisionedMonitor(int checkInterval, Action entertainUserWhileMonitorThreadIsMonitoringAction, Action onDeviceProvisionedAction, Func<HasBeenProvisionedOutcome> checkDeviceHasBeenProvisioned)
		{
			_checkInterval = checkInterval; 
			_entertainUserWhileMonitorThreadIsMonitoringAction = entertainUserWhileMonitorThreadIsMonitoringAction;
			_onDeviceProvisionedAction = onDeviceProvisionedAction;
			_checkDeviceHasBeenProvisioned = checkDeviceHasBeenProvisioned;
		}
		#endregion
		#region Public Methods
		public void Go()
		{
			Thread monitoringThread = new Thread(new ThreadStart(Monitor));
			monitoringThread.Start();
			_entertainUserWhileMonitorThreadIsMonitoringAction.Invoke();
			// The stop is requested only once the entertain action returns, and Go then blocks
			// until Monitor, including any completion callback, has finished.
			_stopMonitoring.Set();
			 _monitoringStopped.WaitOne();
	}


		public void Stop()
		{
			_stopMonitoring.Set();
		}

		public bool IsMonitoringStopped()
		{
			// The 1 ms timeout makes this a near-instant poll that turns true once Monitor has set
			// its finished event.
			return _monitoringStopped.WaitOne(1);
		}
		#endregion

		#region Private Methods

		private void Monitor()
		{
			LoggingContext context = new LoggingContext(true, "[HybridAppStartup]", "Monitoring Device Provisioned Status");
			// WaitOne returns true only when a stop is set, so the first check comes one interval
			// after start. With a 500 ms interval and a check that reports Provisioned on its
			// third call, the loop exits after about 1.5 s.
			while (_outcome.Equals(HasBeenProvisionedOutcome.NotProvisioned)  && !_stopMonitoring.WaitOne(_checkInterval))
			{
				_outcome = _checkDeviceHasBeenProvisioned();
			}
			if(_outcome == HasBeenProvisionedOutcome.Provisioned)
			{
				_onDeviceProvisionedAction.Invoke();
			}
			_monitoringStopped.Set();
		}

		#endregion
	}
}
