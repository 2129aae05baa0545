using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using obrono;
using Xunit;

namespace obrono.Tests
{
    // Each test connects Form1, as Program starts it, to stubs/device.py: the device's stdin is
    // what it says, its stdout the hex of what it received.
    public class TerminalTests : IDisposable
    {
        private readonly string repository = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly StringBuilder received = new StringBuilder();
        private readonly Process device;
        private readonly Form1 form;
        private readonly RichTextBox box;

        public TerminalTests()
        {
            Directory.CreateDirectory(repository);
            device = Process.Start(new ProcessStartInfo("python3", "\"" + Stubs() + "/device.py\" \"" + repository + "\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            });
            device.OutputDataReceived += (sender, e) => { lock (received) received.Append(e.Data); };
            device.BeginOutputReadLine();
            Until(() => File.Exists(Path.Combine(repository, "MSSerial_PortName")));
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", repository);
            form = new Form1();
            box = (RichTextBox)form.Controls[0];
            form.Show();
            Until(() => Received() == "20");
        }

        public void Dispose()
        {
            form.Close();
            device.Kill();
            device.WaitForExit();
            Directory.Delete(repository, true);
        }

        private static string Stubs([CallerFilePath] string file = "") => Path.Combine(Path.GetDirectoryName(file), "..", "stubs");

        private string Received()
        {
            lock (received) return received.ToString();
        }

        // Pumps the form's events until the condition holds, for ten seconds at most.
        private static void Until(Func<bool> condition)
        {
            Stopwatch waited = Stopwatch.StartNew();
            while (!condition() && waited.ElapsedMilliseconds < 10000)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            Assert.True(condition());
        }

        [Fact]
        public void ConnectsWithASpaceProbeWhoseEchoIsNotShown()
        {
            Assert.Equal("3KOPRG Version 1.3     www.termtool.example     info@termtool.example     \u00a9 Brimble", form.Text);
            Assert.Equal(16, form.Icon.Width);
            Thread.Sleep(200);
            Application.DoEvents();
            Assert.Equal("", box.Text);
        }
    }
}
