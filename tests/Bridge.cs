/*
 * Starts a built program under mono and speaks to it through redirected standard input and output,
 * one UTF-8 line each way. The constructor consumes the first output line, so each later Send
 * pairs one request line with exactly one reply line parsed as JSON.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;
using Xunit;

namespace Elralix.PosBridge.Tests
{
    /// <summary>Runs one of the built net48 programs under mono and talks to it line by line.</summary>
    public sealed class Bridge : IDisposable
    {
        private readonly Process _process;

        public Bridge(string project = "src", string exe = "PosBridge.exe")
        {
            string root = AppContext.BaseDirectory;
            // BaseDirectory ends in '/', so without TrimEnd the first step would only drop that
            // slash; with it, /r/tests/bin/Debug/net8.0/ becomes /r/tests/bin/Debug. The loop has
            // no other exit.
            while (!File.Exists(Path.Combine(root, "PosBridge.slnx")))
            {
                root = Path.GetDirectoryName(root.TrimEnd('/'));
            }
            // Uses the test assembly's own build configuration, so Debug gives
            // root/src/bin/Debug/net48/PosBridge.exe.
            string configuration = typeof(Bridge).Assembly.GetCustomAttribute<AssemblyConfigurationAttribute>().Configuration;
            var start = new ProcessStartInfo("mono", Path.Combine(root, project, "bin", configuration, "net48", exe))
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                StandardInputEncoding = new UTF8Encoding(false),
                StandardOutputEncoding = new UTF8Encoding(false)
            };
            _process = Process.Start(start);
            _process.StandardInput.NewLine = "\n";
            // Without AutoFlush a request could stay buffered, and ReadLine would wait out its 60
            // seconds.
            _process.StandardInput.AutoFlush = true;
            FirstLine = ReadLine();
        }

        public string FirstLine { get; }

        public string ReadLine()
        {
            var line = _process.StandardOutput.ReadLineAsync();
            Assert.True(line.Wait(TimeSpan.FromSeconds(60)), "no line in time");
            return line.Result;
        }

        public JsonElement Send(string request)
        {
            _process.StandardInput.WriteLine(request);
            return JsonDocument.Parse(ReadLine()).RootElement;
        }

        /// <summary>Sends a terminal command to the stand-in at 127.0.0.1 and returns its result.</summary>
        public JsonElement Terminal(string cmd, string args = "")
        {
            // args is pasted into the JSON as it is, so it must be empty or end with a comma, as
            // in "rrn":"1",.
            var reply = Send("{\"id\":\"t\",\"cmd\":\"" + cmd + "\",\"args\":{" + args + "\"connection\":{\"media\":\"network\",\"ip\":\"127.0.0.1\"}}}");
            Assert.True(reply.GetProperty("ok").GetBoolean(), reply.ToString());
            return reply.GetProperty("result");
        }

        public void Dispose()
        {
            _process.Kill();
            _process.Dispose();
        }
    }
}
