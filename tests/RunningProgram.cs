using System;
using System.Diagnostics;
using System.IO;
using System.ServiceModel;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

// The programs bind fixed ports, so no two of them may run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// A program started from the build output (or a copy of it) as a user starts it, with its standard output kept.
    /// A lock file means mono-service, stopped as the README says; otherwise closing standard
    /// input stops it.
    /// </summary>
    public class RunningProgram : IDisposable
    {
        private readonly Process process;
        private readonly StringBuilder output = new StringBuilder();
        private readonly string lockFile;

        public RunningProgram(string file, string arguments, string lockFile = null, string folder = null)
        {
            this.lockFile = lockFile;
            process = Process.Start(new ProcessStartInfo(file, arguments)
            {
                WorkingDirectory = folder ?? AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            });
            process.OutputDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
        }

        public string Output
        {
            get { lock (output) return output.ToString(); }
        }

        public int Count(string text)
        {
            return Regex.Matches(Output, Regex.Escape(text)).Count;
        }

        /// <summary>Waits until the output holds the text at least that many times.</summary>
        public void WaitFor(string text, int times = 1)
        {
            for (int i = 0; i < 300 && Count(text) < times; i++)
                Thread.Sleep(100);
            Assert.True(Count(text) >= times, "Not seen " + times + " times: " + text + "\n" + Output);
        }

        public static T Client<T>(string address)
        {
            return new ChannelFactory<T>(new BasicHttpBinding(), address).CreateChannel();
        }

        public void Dispose()
        {
            if (lockFile == null)
                process.StandardInput.Close();
            else
                Process.Start("kill", File.ReadAllText(lockFile).Trim()).WaitForExit();
            if (!process.WaitForExit(30000))
                process.Kill();
            process.WaitForExit();
        }
    }
}
