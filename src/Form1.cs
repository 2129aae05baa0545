/*
 * Runs a serial terminal window. On load it finds a USB serial adapter through WMI by matching its
 * instance name, opens it at 19200 baud, discards pending input and sends a space whose reply must
 * come back as a space. Each character typed into the rich text box is sent to the port from
 * TextChanged, and each byte sent raises waitdatasnr so that the receive handler drops that many
 * incoming bytes. Other received bytes go through a state machine in DataReceivedHandler that
 * rebuilds UTF-8 characters and reads colour escape sequences. kiiro appends each finished
 * character on the UI thread in the current colour, and recdataflag keeps that append from being
 * sent back to the port.
 */
using System;
using System.Windows.Forms;
using System.Threading;
using System.Text;
using System.Drawing;
using System.IO.Ports;
using System.Management;
using System.ComponentModel;

namespace obrono
{
    public class Form1 : Form
    {
        /// <summary>
        /// Scratch buffer used only by the startup flush in Form1_Load; the bytes read into it are
        /// discarded.
        /// </summary>
        readonly byte[] readdatas = new byte[16];
        /// <summary>
        /// Colour name set by the last colour escape; kiiro maps it to a SelectionColor before each
        /// append.
        /// </summary>
        private string actColor = "black";

        /// <summary>
        /// Holds the bytes of the UTF-8 character being assembled, with a zero written after the
        /// last one, or the digit of an ESC [ 3 x sequence.
        /// </summary>
        private readonly byte[] byteseq = new byte[5];

        private SerialPort serialPort;

        private delegate void WorkerCallbackDelegate();
        /// <summary>
        /// Text of the character just decoded; the receive thread writes it and kiiro reads it.
        /// </summary>
        private string kiirando;
        /// <summary>
        /// True until the first byte arrives, which must be the space sent by Form1_Load.
        /// </summary>
        private bool startuptest = true;

        /// <summary>
        /// Decoder state: 0 is idle, 1 to 3 wait for UTF-8 continuation bytes, and 4 to 9 are
        /// inside an escape sequence.
        /// </summary>
        private int escMode;
        /// <summary>
        /// Text length last seen by TextChanged; comparing against it tells typing from deleting.
        /// </summary>
        private int textlength;
        private bool recdataflag;
        /// <summary>
        /// Number of incoming bytes the receive handler still has to drop, one for each byte this
        /// program wrote to the port.
        /// </summary>
        private int waitdatasnr;
        /// <summary>
        /// Characters typed since the last received text. It is reset to zero on each append, so
        /// Backspace cannot remove received text.
        /// </summary>
        private int delcnt;
        private IContainer components;
        private RichTextBox richTextBox1;

        public Form1()
        {
            InitializeComponent();
        }

        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            // serialPort is null if the form closes before Load created it; errors from Close are
            // ignored during shutdown.
            if (serialPort != null)
            {
                try
                {
                    serialPort.Close();
                }
                catch { }
            }
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Keys converts to flag names such as "V, Control", so the checks below are substring
            // matches; returning true swallows the key.
            string keyName = Convert.ToString(keyData);
            if (keyName.IndexOf("V, Control") != -1)
            {
                return true;
            }
            if (keyName.IndexOf("Back, Control") != -1)
            {
                return true;
            }
            // When nothing has been typed since the last received text, Backspace is swallowed so
            // it cannot erase device output.
            if ((delcnt == 0) && (keyName.IndexOf("Back") != -1))
            {
                return true;
            }
            // For printing keys, and for Control combinations without Alt, the caret moves to the
            // end so that new text goes after the device output; bare navigation keys keep their
            // place.
            if ((keyName.IndexOf("Control") == -1 && keyName.IndexOf("ShiftKey") == -1 && keyName.IndexOf("Home") == -1 && keyName.IndexOf("End") == -1 &&
            keyName.IndexOf("Left") == -1 && keyName.IndexOf("Right") == -1 && keyName.IndexOf("Up") == -1 && keyName.IndexOf("Down") == -1 &&
            keyName.IndexOf("Next") == -1) || (keyName.IndexOf("Control") != -1 && keyName.IndexOf("Alt") == -1))
            {
                richTextBox1.SelectionStart = richTextBox1.Text.Length;
                richTextBox1.SelectionLength = 0;
                richTextBox1.Refresh();
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        private void richTextBox1_TextChanged(object sender, EventArgs e)
        {
            // A change caused by kiiro's append only resets the baselines; nothing is sent, and
            // the delcnt reset blocks Backspace again.
            if (recdataflag)
            {
                recdataflag = false;
                textlength = richTextBox1.Text.Length;
                delcnt = 0;
                return;
            }
            // A text that is one character shorter is taken as one Backspace: DEL (0x7f) is sent
            // and one returning byte is set to be dropped.
            if (richTextBox1.Text.Length < textlength)
            {
                textlength--;
                delcnt--;
                Interlocked.Increment(ref waitdatasnr);
                try
                {
                    serialPort.Write("\x7f");
                }
                catch
                {
                    MessageBox.Show("Serial port error.\nPlease restart the application!", "Error 203", MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
                    Environment.Exit(0);
                }
                return;
            }
            if (richTextBox1.Text.Length > textlength)
            {
                textlength++;
                delcnt++;
                // Only the last character is sent. Its UTF-8 bytes are counted into waitdatasnr,
                // so 'é' gives two bytes and adds 2.
                byte[] typedBytes = Encoding.UTF8.GetBytes(Convert.ToString(richTextBox1.Text[richTextBox1.Text.Length - 1]));
                // The box inserts LF for Enter, and it is sent as CR (13).
                if (typedBytes[0] == 10) typedBytes[0] = 13;
                Interlocked.Add(ref waitdatasnr, typedBytes.Length);
                try
                {
                    serialPort.Write(typedBytes, 0, typedBytes.Length);
                }
                catch
                {
                    MessageBox.Show("Serial port error.\nPlease restart the application!", "Error 202", MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
                    Environment.Exit(0);
                }
            }
        }

        private void kiiro()
        {
            // kiiro is called from the serial thread. Invoke reruns it on the UI thread and waits,
            // so kiirando is read before the handler clears it for the next byte.
            if (richTextBox1.InvokeRequired)
            {
                richTextBox1.Invoke(new WorkerCallbackDelegate(kiiro));
            }
            else
            {
                richTextBox1.SelectionStart = richTextBox1.Text.Length;
                richTextBox1.SelectionLength = 0;
                if (actColor == "black") richTextBox1.SelectionColor = Color.Black;
                if (actColor == "red") richTextBox1.SelectionColor = Color.Red;
                if (actColor == "green") richTextBox1.SelectionColor = Color.Green;
                if (actColor == "yellow") richTextBox1.SelectionColor = Color.Black;
                if (actColor == "blue") richTextBox1.SelectionColor = Color.Blue;
                if (actColor == "magenta") richTextBox1.SelectionColor = Color.Magenta;
                if (actColor == "cyan") richTextBox1.SelectionColor = Color.Blue;
                // This makes the TextChanged raised by the append reset the baselines instead of
                // sending the device's text back to the port. It is set on this thread, so a key
                // typed meanwhile is not taken for the device's text.
                recdataflag = true;
                richTextBox1.AppendText(kiirando);
            }
        }

        private void DataReceivedHandler(object sender, SerialDataReceivedEventArgs e)
        {
            SerialPort sp = (SerialPort)sender;
            // exact marks that the current byte completed a character that must be shown.
            bool exact = false;
            while (sp.BytesToRead > 0)
            {
                byte R = Convert.ToByte(sp.ReadByte());

                // Form1_Load sends a space, and any other first byte ends the program. The space
                // then falls through and is dropped by the waitdatasnr check.
                if (startuptest)
                {
                    if (R != 32)
                    {
                        MessageBox.Show("Connection error.", "Error 201", MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
                        Environment.Exit(0);
                    }
                    startuptest = false;
                }

                exact = false;
                kiirando = "";
                // Bytes counted when this program wrote them are consumed here before decoding, so
                // typed text is not shown twice.
                if (waitdatasnr > 0)
                {
                    Interlocked.Decrement(ref waitdatasnr);
                    continue;
                }
                switch (escMode)
                {
                    // State 0 drops LF, starts an escape on ESC (27), shows ASCII at once and
                    // otherwise keeps the lead byte. States 1 to 3 add continuation bytes until
                    // the lead byte's high bits (110, 1110, 11110) show that the character is
                    // complete.
                    case 0: { if (R == 10) break; if (R == 27) { escMode = 4; break; } byteseq[0] = R; if ((R & 0x80) == 0) { byteseq[1] = 0; kiirando += Encoding.UTF8.GetString(byteseq); exact = true; escMode = 0; } else escMode = 1; break; }
                    case 1: { byteseq[1] = R; if ((byteseq[0] & 0xe0) == 0xc0) { byteseq[2] = 0; kiirando += Encoding.UTF8.GetString(byteseq); exact = true; escMode = 0; } else escMode = 2; break; }
                    case 2: { byteseq[2] = R; if ((byteseq[0] & 0xf0) == 0xe0) { byteseq[3] = 0; kiirando += Encoding.UTF8.GetString(byteseq); exact = true; escMode = 0; } else escMode = 3; break; }
                    case 3: { byteseq[3] = R; if ((byteseq[0] & 0xf8) == 0xf0) { byteseq[4] = 0; kiirando += Encoding.UTF8.GetString(byteseq); exact = true; escMode = 0; } else escMode = 0; break; }

                    // Escapes read here are ESC [ followed by '0', '2' or '3' (48, 50, 51); any
                    // other byte abandons the sequence.
                    case 4: { if (R == 91) escMode = 5; else escMode = 0; break; }
                    case 5:
                        {
                            if (R == 48) escMode = 6;
                            else if (R == 50) escMode = 7;
                            else if (R == 51) escMode = 8;
                            else escMode = 0;
                            break;
                        }
                    case 6:
                        {
                            // ESC [ 0 m resets the colour to black.
                            if (R == 109) actColor = "black";
                            escMode = 0;
                            break;
                        }
                    case 7:
                        {
                            // After ESC [ 2, one more byte is consumed and ignored.
                            escMode = 0;
                            break;
                        }
                    case 8:
                        {
                            byteseq[0] = R;
                            escMode = 9;
                            break;
                        }
                    case 9:
                        {
                            // ESC [ 3 d m selects colour d; for example, ESC [ 3 1 m stores 49 in
                            // byteseq[0] and sets red.
                            if (R == 109)
                            {
                                if (byteseq[0] == 48) actColor = "black";
                                if (byteseq[0] == 49) actColor = "red";
                                if (byteseq[0] == 50) actColor = "green";
                                if (byteseq[0] == 51) actColor = "yellow";
                                if (byteseq[0] == 52) actColor = "blue";
                                if (byteseq[0] == 53) actColor = "magenta";
                                if (byteseq[0] == 54) actColor = "cyan";
                            }
                            escMode = 0;
                            break;
                        }
                }
                if (exact)
                {
                    kiiro();
                }
            }
        }

        private void Form1_Load(object sender, EventArgs e)
        {
            // Compares three characters of the title set in InitializeComponent, at positions 27
            // to 29, and exits if they differ.
            if ((Text[27] != 't') || (Text[28] != 'e') || (Text[29] != 'r'))
            {
                MessageBox.Show("DOTNET error.", "Error 101", MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
                Environment.Exit(0);
            }

            string portName = "";
            try
            {
                // WMI lists serial ports with their device instance names. The port whose name
                // contains either ID string is used, and if several match, the last one wins.
                ManagementObjectSearcher mos = new ManagementObjectSearcher(@"root\WMI", "SELECT * FROM MSSerial_PortName");
                foreach (ManagementObject o in mos.Get())
                {
                    if ((o["InstanceName"].ToString().Contains("VID_04D8&PID_00DF")) || (o["InstanceName"].ToString().Contains("VID_067B&PID_2303")))
                    {
                        portName = o["PortName"].ToString();
                    }
                }
            }
            catch (ManagementException)
            {
                // A failed WMI query is reported like a missing cable, but with its own code.
                MessageBox.Show("3KOPRG or 3KOPRG2 cable not found!", "Error 205", MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
                Environment.Exit(0);
            }
            if (portName == "")
            {
                MessageBox.Show("3KOPRG or 3KOPRG2 cable not found!", "Error 200", MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
                Environment.Exit(0);
            }

            try
            {
                // 19200 baud, with the SerialPort defaults of 8 data bits, no parity and one stop
                // bit.
                serialPort = new SerialPort(portName, 19200);
            }
            catch
            {
                MessageBox.Show("Port open error!", "Error 102", MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
                Environment.Exit(0);
            }

            try
            {
                serialPort.Open();
            }
            catch
            {
                MessageBox.Show("Port open error!", "Error 103", MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
                Environment.Exit(0);
            }
            // With a 1 ms timeout each Read throws as soon as the buffer is empty, so this loop
            // discards whatever arrived before the probe.
            serialPort.ReadTimeout = 1;
            serialPort.WriteTimeout = 1000;
            Thread.Sleep(100);
            while (true)
            {
                try
                {
                    serialPort.Read(readdatas, 0, 1);
                }
                catch
                {
                    break;
                }
            }
            serialPort.ReadTimeout = 20000;
            // The handler is attached only now, so it neither takes stale bytes for the probe's
            // echo nor competes with the flush for them.
            serialPort.DataReceived += DataReceivedHandler;
            // Set before the write so that the expected space counts as one byte to drop once the
            // startup check has passed.
            waitdatasnr = 1;
            try
            {
                serialPort.Write(" ");
            }
            catch
            {
                MessageBox.Show("Serial port error!", "Error 204", MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
                Environment.Exit(0);
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Designer dispose pattern; the serial port is closed in FormClosing, not here.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(Form1));
            this.richTextBox1 = new System.Windows.Forms.RichTextBox();
            this.SuspendLayout();
            // 
            // richTextBox1
            // 
            this.richTextBox1.Cursor = System.Windows.Forms.Cursors.IBeam;
            this.richTextBox1.Font = new System.Drawing.Font("Courier New", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.richTextBox1.Location = new System.Drawing.Point(-2, -2);
            this.richTextBox1.Name = "richTextBox1";
            this.richTextBox1.Size = new System.Drawing.Size(1012, 663);
            this.richTextBox1.TabIndex = 0;
            this.richTextBox1.Text = "";
            this.richTextBox1.WordWrap = false;
            this.richTextBox1.TextChanged += new System.EventHandler(this.richTextBox1_TextChanged);
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoSize = true;
            this.ClientSize = new System.Drawing.Size(1008, 660);
            this.Controls.Add(this.richTextBox1);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximumSize = new System.Drawing.Size(1024, 698);
            this.MinimumSize = new System.Drawing.Size(1024, 698);
            this.Name = "Form1";
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = "3KOPRG Version 1.3     www.termtool.example     info@termtool.example     © Brimble";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Form1_FormClosing);
            this.Load += new System.EventHandler(this.Form1_Load);
            this.ResumeLayout(false);

        }
    }
}
