using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;
using ShoretelIntegration_Part;
using ShoretelIntegration_Part.Integration;
using SoftphoneIntegrationPartInterface;
using STMLCONTROLLib;
using Xunit;

// The tests share CallManager's singleton and the stand-ins' state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>What the tests need of a host: the part found through MEF, the softphone's process, the log.</summary>
    static class Host
    {
        public static readonly LogListener Log = new LogListener();

        static Host()
        {
            Trace.Listeners.Add(Log);
        }

        public static ISoftphoneIntegrationPart Compose()
        {
            CompositionContainer container = new CompositionContainer(
                new DirectoryCatalog(AppDomain.CurrentDomain.BaseDirectory, "ShoretelIntegration_Part.dll"));
            return container.GetExportedValue<ISoftphoneIntegrationPart>();
        }

        /// <summary>
        /// Starts stubs/ShoreTel as a child of a shell that reaps it, since Mono knows its own
        /// children by the name they were started with; returns the softphone's process id.
        /// </summary>
        public static int StartSoftphone()
        {
            string script = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/ShoreTel"));
            Process shell = Process.Start(new ProcessStartInfo("sh", "-c '\"" + script + "\" & echo $!; wait'")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            int id = int.Parse(shell.StandardOutput.ReadLine());
            Until(() => IsRunning(id));
            return id;
        }

        public static void EndSoftphone(int id)
        {
            if (IsRunning(id))
                Process.GetProcessById(id).Kill();
            Until(() => !IsRunning(id));
        }

        private static bool IsRunning(int id)
        {
            return Process.GetProcessesByName("ShoreTel").Any(process => process.Id == id);
        }

        /// <summary>Starts the part in focus and waits until the softphone is handed to CallManager.</summary>
        public static ISoftphoneIntegrationPart StartConnected()
        {
            ISoftphoneIntegrationPart part = Compose();
            part.SoftphoneInFocus = part.Id;
            part.Start();
            Until(() => part.CurrentIntegrationState.IsConnected && CallManager.Instance.IsSoftphoneAvailable());
            return part;
        }

        /// <summary>The part's status form, which the part keeps to itself.</summary>
        public static Form StatusForm(ISoftphoneIntegrationPart part)
        {
            return (Form)typeof(ShoretelIntegration).GetField("mainForm", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(part);
        }

        /// <summary>Logs the user out, which clears what is left of the calls, and stops the part.</summary>
        public static void StopConnected(ISoftphoneIntegrationPart part)
        {
            Softphone.LoggedIn = false;
            Until(() => !part.CurrentIntegrationState.IsConnected && !CallManager.Instance.IsSoftphoneAvailable());
            part.Stop();
            Softphone.LoggedIn = true;
        }

        public static void Until(Func<bool> condition, int timeoutMs = 5000, [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.ElapsedMilliseconds < timeoutMs, string.Format("timed out waiting at {0}:{1}", Path.GetFileName(file), line));
                Thread.Sleep(20);
            }
        }
    }

    /// <summary>Keeps the log's lines; FailOn makes writing a matching line throw.</summary>
    class LogListener : TraceListener
    {
        private readonly List<string> lines = new List<string>();
        public Func<string, bool> FailOn = line => false;

        public bool Contains(string text)
        {
            lock (lines)
                return lines.Any(line => line.Contains(text));
        }

        public override void Write(string message)
        {
            WriteLine(message);
        }

        public override void WriteLine(string message)
        {
            if (FailOn(message))
                throw new InvalidOperationException("log failed on: " + message);
            lock (lines)
                lines.Add(message);
        }
    }
}
