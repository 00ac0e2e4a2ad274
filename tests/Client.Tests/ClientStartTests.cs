/*
 * Runs the built client under mono as its own process, with a fresh home folder and a service
 * state file written by the test, and drives it the way the page does: call names go to standard
 * input, and dispatched actions are read from standard output. The asynchronous output reader
 * feeds a blocking queue that WaitFor drains, so each wait uses up every line before its match.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Client.Tests
{
    /// <summary>The client started as the README starts it: mono ZenteVan.exe, the page on standard input and output.</summary>
    public class ClientStartTests : IDisposable
    {
        private readonly string _home = Path.Combine(Path.GetTempPath(), "zentevan-client-" + Guid.NewGuid().ToString("N"));
        private readonly BlockingCollection<string> _lines = new BlockingCollection<string>();

        public void Dispose()
        {
            Directory.Delete(_home, true);
        }

        /// <summary>Reads the page's output until a script dispatches the action type; returns that line.</summary>
        private string WaitFor(string type)
        {
            string line;
            // Each take waits up to 20 seconds, and a timeout or the null line the reader adds at
            // end of output ends the loop. Lines skipped here are gone, so the test must wait for
            // actions in the order the client writes them.
            while (_lines.TryTake(out line, TimeSpan.FromSeconds(20)) && line != null)
            {
                if (line.StartsWith("dispatchAction(") && line.Contains("\"type\": \"" + type + "\""))
                {
                    return line;
                }
            }
            return string.Empty;
        }

        [Fact]
        public void PageCallsAreAnsweredAndCloseAppEndsTheProgram()
        {
            Directory.CreateDirectory(_home);
            string state = Path.Combine(_home, "state.json");
            // A runtime value of 120 against a default of 60 lets the GetSettings check tell which
            // of the two the client reports.
            File.WriteAllText(state, "{ 'device': { 'provisioned': true, 'state': 'ADSActivated' }, 'proxy': [ { 'type': 'Manual', 'server': 'http://proxy.example.test:8080' } ], " +
                "'settings': [ { 'Name': 'ScanningIntervalMinutes', 'PolicyType': 'Numeric', 'DeviceChangable': true, 'LongRuntimeSetting': 120, 'LongDefault': 60, 'LongMinimum': 15, 'LongMaximum': 1440 } ] }");
            ProcessStartInfo startInfo = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ZenteVan.exe") + "\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            startInfo.EnvironmentVariables["ZENTEVAN_HOME"] = _home;
            startInfo.EnvironmentVariables["ZENTEVAN_SERVICE_STATE"] = state;

            using (Process client = Process.Start(startInfo))
            {
                // The handler is attached before reading starts, so no early line is missed.
                client.OutputDataReceived += (sender, e) => _lines.Add(e.Data);
                client.BeginOutputReadLine();

                client.StandardInput.WriteLine("SetUiReady");
                Assert.NotEmpty(WaitFor("UPDATE_CONFIG"));
                Assert.Contains("http://proxy.example.test:8080", WaitFor("SET_PROXY_SETTINGS"));

                client.StandardInput.WriteLine("GetSettings");
                Assert.Contains("\"frequency\": 120", WaitFor("SET_SETTINGS_AND_DEFAULTS"));

                client.StandardInput.WriteLine("CloseApp");
                Assert.True(client.WaitForExit(20000));
                Assert.Equal(0, client.ExitCode);
            }
        }
    }
}
