/*
 * Checks that InstallationTracker posts an XML record of an installation stage and appends it to a
 * log file, using HttpListener endpoints on loopback ports. FreeUrl picks an unused port, Listen
 * starts a listener there, and ServeOnce answers one request in the background and yields its
 * body. One test makes the tracking URL answer 500 so the record goes on to the forwarder, and one
 * leaves the port unserved so the submit reports false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Dalvabex.Common.Infrastructure.InstallationTracking;
using Xunit;

namespace InstallationTracking.Tests
{
	public class InstallationTrackerTests : IDisposable
	{
		/// <summary>
		/// GetTempFileName creates the file, so the tracker appends to an existing file; Dispose
		/// deletes it.
		/// </summary>
		private readonly string _logFile = Path.GetTempFileName();

		public void Dispose()
		{
			File.Delete(_logFile);
		}

		private static string FreeUrl()
		{
			// Port 0 lets the OS choose a free port; the listener is stopped at once so
			// HttpListener can bind it, and the URL ends in a slash as HttpListener prefixes must.
			TcpListener tcp = new TcpListener(IPAddress.Loopback, 0);
			tcp.Start();
			int port = ((IPEndPoint)tcp.LocalEndpoint).Port;
			tcp.Stop();
			return "http://127.0.0.1:" + port + "/";
		}

		// Answers one POST with the given status and hands back its body.
		private static Task<string> ServeOnce(HttpListener listener, HttpStatusCode status)
		{
			return Task.Run(() =>
			{
				// GetContext blocks until a request arrives, so the test's Result waits until the
				// tracker has posted.
				HttpListenerContext context = listener.GetContext();
				string body = new StreamReader(context.Request.InputStream).ReadToEnd();
				context.Response.StatusCode = (int)status;
				context.Response.Close();
				return body;
			});
		}

		private static HttpListener Listen(string url)
		{
			HttpListener listener = new HttpListener();
			listener.Prefixes.Add(url);
			listener.Start();
			return listener;
		}

		[Fact]
		public void SubmitInstallationLog_PostsTheStageAndAppendsItToTheLogFile()
		{
			string url = FreeUrl();
			using (HttpListener listener = Listen(url))
			{
				// Started before the submit so the post finds a listener waiting.
				Task<string> posted = ServeOnce(listener, HttpStatusCode.OK);
				InstallationTracker tracker = new InstallationTracker(new Uri(url), null, null, _logFile);
				Guid installId = Guid.NewGuid();
				TrackingOSVersionInfo os = new TrackingOSVersionInfo { Platform = "Unix", Name = "Debian", Bits = 64, MajorVersionNumber = 12, MinorVersionNumber = 4 };

				bool sent = tracker.SubmitInstallationLog(installId, InstallationStage.Installing, true, (int)DeviceInstallationStateReason.DJO_ProcessFailure, "9.2.0", "CODE-1", Guid.Empty, "host1", os, 1024, new Dictionary<string, string> { { "step", "UpdateConfig" } });

				Assert.True(sent);
				string xml = posted.Result;
				Assert.Contains("<InstallInstanceId>" + installId + "</InstallInstanceId>", xml);
				Assert.Contains("<InstallationStage>Installing</InstallationStage>", xml);
				Assert.Contains("<HasIssues>true</HasIssues>", xml);
				Assert.Contains("<ReasonCode>303</ReasonCode>", xml);
				Assert.Contains("<ActivationCode>CODE-1</ActivationCode>", xml);
				Assert.Contains("<Major>12</Major>", xml);
				Assert.Contains("<name>step</name>", xml);
				// The log holds the same XML that was posted.
				Assert.Contains(xml.Trim(), File.ReadAllText(_logFile));
			}
		}

		[Fact]
		public void SubmitInstallationActivatedLog_FallsBackToTheForwarderWhenTheTrackingUrlFails()
		{
			string trackingUrl = FreeUrl();
			string forwarderUrl = FreeUrl();
			using (HttpListener tracking = Listen(trackingUrl))
			using (HttpListener forwarder = Listen(forwarderUrl))
			{
				// The tracking listener still receives the Activated record but answers 500; the
				// tracker then posts to the forwarder, whose 200 makes the submit count as sent.
				Task<string> refused = ServeOnce(tracking, HttpStatusCode.InternalServerError);
				Task<string> forwarded = ServeOnce(forwarder, HttpStatusCode.OK);
				InstallationTracker tracker = new InstallationTracker(new Uri(trackingUrl), null, new Uri(forwarderUrl), _logFile);
				Guid deviceId = Guid.NewGuid();

				bool sent = tracker.SubmitInstallationActivatedLog(Guid.NewGuid(), deviceId, "9.2.0", "CODE-2", Guid.NewGuid(), "host2", null, 2048, null);

				Assert.True(sent);
				Assert.Contains("<InstallationStage>Activated</InstallationStage>", refused.Result);
				string xml = forwarded.Result;
				Assert.Contains("<InstalledDeviceId>" + deviceId + "</InstalledDeviceId>", xml);
				Assert.Contains("<ReasonCode>0</ReasonCode>", xml);
				Assert.Contains("<InstalledDeviceId>" + deviceId + "</InstalledDeviceId>", File.ReadAllText(_logFile));
			}
		}

		[Fact]
		public void SubmitInstallationLog_ReportsFailureWhenNoUrlAnswers()
		{
			// No listener is started on this port, so the post cannot connect.
			InstallationTracker tracker = new InstallationTracker(new Uri(FreeUrl()), null, null, _logFile);

			bool sent = tracker.SubmitInstallationLog(Guid.NewGuid(), InstallationStage.PreInstall, false, 0, null, null, Guid.Empty, null, null, 0, null);

			Assert.False(sent);
			// The record is still logged even though no URL accepted it.
			Assert.Contains("<InstallationStage>PreInstall</InstallationStage>", File.ReadAllText(_logFile));
		}
	}
}
