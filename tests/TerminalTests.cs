/*
 * Drives Form1 end to end against a Python pseudo-terminal device, through the WMI and serial-port
 * stubs. The constructor starts the device, waits until it has published its port in the WMI
 * folder, then points WMI_REPOSITORY there and opens the form, so the form's port lookup finds it.
 * Tests act on the form's RichTextBox directly, feed device output through Say and read what the
 * device received as hex through Received. Every wait goes through Until, which pumps the form's
 * messages so its events run. Dispose closes the form before killing the device and deleting the
 * folder.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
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
            // Output lines arrive on a process thread, hence the lock; Received takes the same
            // lock.
            device.OutputDataReceived += (sender, e) => { lock (received) received.Append(e.Data); };
            device.BeginOutputReadLine();
            // Bytes the device sent before the program opened the port, which the flush drops.
            Say("stale");
            // The form's WMI query would throw ManagementException if it ran before device.py
            // wrote this class file.
            Until(() => File.Exists(Path.Combine(repository, "MSSerial_PortName")));
            // The stub reads this variable only when a query runs, and it is process-wide, so it
            // must be set before the form is created.
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", repository);
            form = new Form1();
            // Assumes the box is the form's first control; otherwise the cast throws
            // InvalidCastException.
            box = (RichTextBox)form.Controls[0];
            form.Show();
            // Hex 20 is a single space byte, the probe the form sends on connecting; once it has
            // arrived the form is ready and the received hex starts with "20" in each test.
            Until(() => Received() == "20");
        }

        public void Dispose()
        {
            form.Close();
            device.Kill();
            device.WaitForExit();
            Directory.Delete(repository, true);
        }

        /// <summary>
        /// CallerFilePath fills in this source file's path at compile time, so the stubs folder is
        /// found beside the sources wherever the tests run from.
        /// </summary>
        private static string Stubs([CallerFilePath] string file = "") => Path.Combine(Path.GetDirectoryName(file), "..", "stubs");

        [DllImport("libc")]
        private static extern int readlink(string path, byte[] buffer, IntPtr size);

        private static string Readlink(string path)
        {
            byte[] target = new byte[4096];
            // readlink gives -1 on failure, which Math.Max turns into an empty string; it writes
            // no terminator, so its count bounds the decode.
            return Encoding.UTF8.GetString(target, 0, Math.Max(0, readlink(path, target, (IntPtr)target.Length)));
        }

        private string Received()
        {
            lock (received) return received.ToString();
        }

        private void Say(string text)
        {
            device.StandardInput.Write(text);
            device.StandardInput.Flush();
        }

        // Pumps the form's events until the condition holds, for ten seconds at most.
        private static void Until(Func<bool> condition)
        {
            Stopwatch waited = Stopwatch.StartNew();
            // The condition is checked again after the loop so a timeout fails the test with an
            // assertion.
            while (!condition() && waited.ElapsedMilliseconds < 10000)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            Assert.True(condition());
        }

        private bool Refused(Keys keys)
        {
            // 0x100 is WM_KEYDOWN; ProcessCmdKey returns true when the form swallows the key,
            // which is what Refused reports.
            object[] arguments = { Message.Create(box.Handle, 0x100, IntPtr.Zero, IntPtr.Zero), keys };
            return (bool)typeof(Form1).GetMethod("ProcessCmdKey", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, arguments);
        }

        private void Type(string text)
        {
            // Appending text stands in for key presses, so the form sees only text changes, not
            // key events.
            foreach (char typed in text) box.AppendText(typed.ToString());
        }

        [Fact]
        public void ConnectsWithASpaceProbeWhoseEchoIsNotShown()
        {
            Assert.Equal("3KOPRG Version 1.3     www.termtool.example     info@termtool.example     \u00a9 Brimble", form.Text);
            Assert.Equal(16, form.Icon.Width);
            Say("ok");
            Until(() => box.Text.EndsWith("k"));
            // Exact equality shows that nothing from the space probe was put in the box before the
            // device's text.
            Assert.Equal("ok", box.Text);
        }

        [Fact]
        public void SendsTypedCharactersAsUtf8AndEnterAsCarriageReturnThenShowsThemOnce()
        {
            Type("a\u00e9\u20ac\n");
            // Traced: 20 is the probe, 61 is a, c3a9 is é in UTF-8, e282ac is €, and 0d is the
            // carriage return sent for the newline.
            Until(() => Received() == "2061c3a9e282ac0d");
            // The device's own reply comes after the echoes, so by then they have all been read.
            Say("!");
            Until(() => box.Text.EndsWith("!"));
            Assert.Equal("a\u00e9\u20ac\n!", box.Text);
        }

        [Fact]
        public void DeletesOnlyWhatWasTypedSinceTheDeviceWrote()
        {
            Type("ab");
            Assert.False(Refused(Keys.Back));
            // A key let through is not delivered here, so the backspace's effect on the box is
            // made by hand.
            box.Text = box.Text.Substring(0, 1);
            // 7f is the byte sent for the backspace, after the probe 20 and the typed 61 and 62.
            Until(() => Received() == "2061627f");
            Say("ok");
            Until(() => box.Text == "aok");
            // The device wrote after the typed a, so nothing remains to delete and backspace is
            // refused.
            Assert.True(Refused(Keys.Back));
        }

        [Fact]
        public void RefusesPasteAndWordDeletionAndMovesTheCaretToTheEndForEditingKeys()
        {
            Say("device");
            Until(() => box.Text == "device");
            Type("x");
            Assert.True(Refused(Keys.Control | Keys.V));
            Assert.True(Refused(Keys.Control | Keys.Back));
            box.SelectionStart = 0;
            Refused(Keys.Left);
            // Left does not move the caret to the end, while the printable keys below do.
            Assert.Equal(0, box.SelectionStart);
            Refused(Keys.A);
            Assert.Equal(box.Text.Length, box.SelectionStart);
            box.SelectionStart = 0;
            Refused(Keys.Shift | Keys.A);
            Assert.Equal(box.Text.Length, box.SelectionStart);
        }

        [Fact]
        public void ShowsDecodedTextInTheColoursOfItsEscapeSequences()
        {
            Say("\x1b[31mred\x1b[32mgreen\x1b[33myellow\x1b[34mblue\x1b[35mmagenta\x1b[36mcyan\x1b[30mzero\x1b[31mred\x1b[0mreset\n\x1b[2Jskip\u00e9\u20ac\U0001F600");
            string shown = "redgreenyellowbluemagentacyanzeroredresetskip\u00e9\u20ac\U0001F600";
            // The expected text has neither the newline nor the [2J sequence, yet the earlier text
            // remains, so both are dropped rather than acted on.
            Until(() => box.Text == shown);
            // Mono's box may give the first character after a colour change the colour before it,
            // so each word's last character is read.
            var expected = new[] { ("red", Color.Red), ("green", Color.Green), ("yellow", Color.Black), ("blue", Color.Blue), ("magenta", Color.Magenta),
                ("cyan", Color.Blue), ("zero", Color.Black), ("red", Color.Red), ("reset", Color.Black) };
            int end = 0;
            foreach (var (word, colour) in expected)
            {
                end += word.Length;
                box.Select(end - 1, 1);
                // The mask compares only red, green and blue, ignoring alpha.
                Assert.Equal(colour.ToArgb() & 0xffffff, box.SelectionColor.ToArgb() & 0xffffff);
            }
        }

        [Fact]
        public void ClosingTheWindowClosesThePort()
        {
            // The second line is the first instance, and its second column is the port path the
            // form opens.
            string port = File.ReadAllLines(Path.Combine(repository, "MSSerial_PortName"))[1].Split('\t')[1];
            // Each entry in /proc/self/fd is a link to a file this process holds open, so the port
            // is held while one points at it.
            Func<bool> held = () => new DirectoryInfo("/proc/self/fd").GetFiles().Any(fd => Readlink(fd.FullName) == port);
            Assert.True(held());
            form.Close();
            // Checked straight after Close, so the port must be closed by the time Close returns.
            Assert.False(held());
        }
    }
}
