/*
 * Configures a serial-attached host dongle and, through it, remote child devices. It opens the
 * port, reads the dongle's address and mode, searches for children, reads and writes a child's
 * mode, channel and name, reads its firmware version and uploads a firmware image in blocks. Every
 * request goes through SerialPort_DataSend, which builds a 12-byte checksummed header, writes the
 * frame and blocks on ManualResetEvents. SerialPort_DataReceived, on the port's event thread,
 * collects replies into the shared readbuf and sets those events by reply command code. After each
 * send the caller reads its reply straight from readbuf and then sets hReadEvent, which the next
 * send waits on; long sequences run on worker threads and reach controls through the
 * InvokeRequired helpers or Invoke.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.IO;
using System.IO.Ports;
using Microsoft.Win32;


namespace SG20Setting
{
    /// <summary>
    /// Keeps all protocol state in fields shared by the UI thread, the worker threads started from
    /// button handlers and the serial port's receive thread. The three ManualResetEvents are
    /// static, so every instance of the form would share them.
    /// </summary>
    public class SG20Setting : Form
    {
        /// <summary>
        /// Header of one frame as it appears on the wire: a 4-byte unique code, 2-byte command,
        /// 2-byte length, 2-byte header checksum and 2-byte data checksum, all big-endian, 12 bytes
        /// in all. Length counts the two checksum fields plus the payload, so a whole frame is 8 +
        /// Length bytes; with a 2-byte payload Length is 6 and the frame is 14 bytes.
        /// </summary>
        public struct CmdFormat
        {
            /// <summary>
            /// The receive path compares this with one fixed value; frames with any other value set
            /// no event but are still stepped over by their Length.
            /// </summary>
            public UInt32 UniqueCode;
            /// <summary>
            /// Reply codes with bit 0x4000 set take the first branch in SerialPort_DataReceived and
            /// those with only 0x2000 set take the second; every request code sent from this class
            /// is below 0x2000.
            /// </summary>
            public UInt16 CommandCode;
            public UInt16 Length;
            /// <summary>
            /// SerialPort_DataSend overwrites this with the 16-bit wrapping sum of the eight header
            /// bytes before it, so any value a caller sets is ignored.
            /// </summary>
            public UInt16 HeaderChkSum;
            /// <summary>
            /// Recomputed on every send as the payload byte sum, wrapped to 16 bits.
            /// </summary>
            public UInt16 DataChkSum;
        };

        /// <summary>
        /// Shared receive buffer, created with 1500 bytes in Load. Each receive burst is written
        /// from offset 0, so after a send returns, the first frame of the latest burst sits at the
        /// start and callers read its payload from offset 12 onward.
        /// </summary>
        public byte[] readbuf;
        /// <summary>
        /// True from just before the first probe until the close sequence ends. The receive loop
        /// drains bytes only while it is true, and GetMacAdrs clears it to report that the dongle
        /// did not answer.
        /// </summary>
        bool fOpen;
        /// <summary>
        /// Set by the receive path for an accepted answer, a 0x6018 frame or the last counted
        /// 0x601A frame. SerialPort_DataSend resets it before each write and then waits on it.
        /// </summary>
        static ManualResetEvent hEvent;
        /// <summary>
        /// Gate between consecutive sends. SerialPort_DataSend waits up to 1 s for it and resets
        /// it, and each caller sets it again once it has finished reading readbuf.
        /// </summary>
        static ManualResetEvent hReadEvent;
        /// <summary>
        /// Set only by a 0x6018 frame. Outside firmware upload, a 0x0008 send succeeds only if this
        /// arrives within 5 s after the hEvent wait.
        /// </summary>
        static ManualResetEvent hNotifyEvent;
        /// <summary>
        /// Lets CmbMacAdrs_Changed and the version query run on selection changes. It is set only
        /// after a full search sequence succeeds and cleared at load and at the start of closing,
        /// so selection changes made at those times send nothing.
        /// </summary>
        bool f601ACheck;
        /// <summary>
        /// Number of 0x601A frames since the last reset, compared with the target below.
        /// </summary>
        byte b601ACount;
        /// <summary>
        /// Target parsed from TxtMaxCount before each 0x0025 send. hEvent is set only when the
        /// count equals it exactly, so with the default text "1" the first 0x601A frame releases
        /// the wait.
        /// </summary>
        byte bMax601ACount;
        /// <summary>
        /// Image length from FileInfo, also used as the progress bar maximum.
        /// </summary>
        public UInt32 FileSize;
        /// <summary>
        /// Whole firmware image read by BtnFirmup_Click and consumed by the upload thread.
        /// </summary>
        public byte[] FileData;
        /// <summary>
        /// While true, 0x0008 sends wait only on hEvent and skip the hNotifyEvent wait, so each
        /// upload block returns after the first answer or 5 s.
        /// </summary>
        public bool fFirmup;
        /// <summary>
        /// Sequence value written big-endian at payload bytes 25–26 of each 0x0008 request that
        /// carries the 0xAA-prefixed fields (not the firmware data blocks). It is incremented after
        /// each such request and wrapped from 65535 back to 1, so it stays within 1..65534 and is
        /// never 0.
        /// </summary>
        public UInt16 AdminNo;
        /// <summary>
        /// Blink phase for TxtMessage, toggled between 0 and 1 by timer_Tick.
        /// </summary>
        public UInt32 dwTimer;

        /// <summary>
        /// Designer container; SerialPort and timer are created with it, so Dispose releases them.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.GroupBox GrpParent;
        private System.Windows.Forms.Button BtnClose;
        private System.Windows.Forms.Button BtnOpen;
        private System.Windows.Forms.ComboBox CmbComPort;
        private System.Windows.Forms.GroupBox GrpChild;
        /// <summary>
        /// DataReceived is wired to SerialPort_DataReceived in InitializeComponent; port name,
        /// speed and framing are applied only when opening.
        /// </summary>
        private System.IO.Ports.SerialPort SerialPort;
        private System.Windows.Forms.TextBox TxtMacAdrs;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.TextBox TxtMode;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.ComboBox CmbSleep;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Label label5;
        /// <summary>
        /// Items are channels 4 to 17 in order, so index equals channel minus 4 wherever a channel
        /// is sent or shown.
        /// </summary>
        private System.Windows.Forms.ComboBox CmbChannel;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.ComboBox CmbPower;
        private System.Windows.Forms.Button BtnParentSetting;
        /// <summary>
        /// Holds child MACs in the 23-character XX:XX:… form; every MAC parser in this class reads
        /// pairs at offsets 0, 3, …, 21 of its items.
        /// </summary>
        private System.Windows.Forms.ComboBox CmbMacAdrs;
        private System.Windows.Forms.ComboBox CmbChildChannel;
        private System.Windows.Forms.Label label7;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.ComboBox CmbMode;
        private System.Windows.Forms.Button BtnChildSetting;
        private System.Windows.Forms.Label label10;
        /// <summary>
        /// Parsed with byte.Parse into bMax601ACount. It starts as "1" and stays hidden until the
        /// key combination handled in ProcessCmdKey.
        /// </summary>
        private System.Windows.Forms.TextBox TxtMaxCount;
        private System.Windows.Forms.Button BtnFirmup;
        private System.Windows.Forms.OpenFileDialog openFileDialog;
        private System.Windows.Forms.TextBox TxtFirmup;
        private System.Windows.Forms.ProgressBar PrgFirmup;
        private System.Windows.Forms.Label label11;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.TextBox TxtDeviceName;
        private System.Windows.Forms.Label label9;
        private System.Windows.Forms.Label label8;
        private System.Windows.Forms.TextBox TxtMessage;
        /// <summary>
        /// Enabled at design time with a 500 ms interval, so the message text blinks from startup.
        /// </summary>
        private System.Windows.Forms.Timer timer;

        /// <summary>
        /// Builds only the controls. Buffers, events and the port list are set up in
        /// SG20Setting_Load, so none of the protocol methods can run before the form has loaded.
        /// </summary>
        public SG20Setting()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Signatures matching the helper methods below, so each helper can re-post itself to the
        /// UI thread with BeginInvoke.
        /// </summary>
        delegate void ClearCmbCallback(ComboBox Cmb);
        delegate void SetTextCallback(TextBox textBox, string text);
        delegate void SetCmbCallback(ComboBox Cmb, string str1);
        delegate void SetProgCallback(ProgressBar ProgBar, int Val);
        delegate void EnableBtnCallback(Button Btn, bool fEnable);
        delegate void EnableGrpCallback(GroupBox Grp, bool fEnable);
        delegate void SetIndexCallback(ComboBox Cmb, int Index);
        /// <summary>
        /// Callable from any thread. Off the UI thread it posts itself with BeginInvoke and returns
        /// at once, so the text changes later rather than before the caller's next line; on the UI
        /// thread it assigns directly.
        /// </summary>
        private void SetText(TextBox textBox, string text)
        {
            if (textBox.InvokeRequired)
            {
                SetTextCallback Delegate = new SetTextCallback(SetText);
                BeginInvoke(Delegate, new object[] { textBox, text });
            }
            else
            {
                textBox.Text = text;
            }
        }

        /// <summary>
        /// Appends an item and selects index 0 each time. Adding the first item to an empty
        /// CmbMacAdrs therefore raises SelectedIndexChanged, which reaches CmbMacAdrs_Changed; that
        /// method returns at once while f601ACheck is false.
        /// </summary>
        private void SetCmb(ComboBox Cmb, String str1)
        {
            if (Cmb.InvokeRequired)
            {
                SetCmbCallback Delegate = new SetCmbCallback(SetCmb);
                BeginInvoke(Delegate, new object[] { Cmb, str1 });
            }
            else
            {
                Cmb.Items.Add(str1);
                Cmb.SelectedIndex = 0;
            }
        }
        /// <summary>
        /// Removes all items, directly on the UI thread or posted with BeginInvoke otherwise.
        /// </summary>
        private void ClearCmb(ComboBox Cmb)
        {
            if (Cmb.InvokeRequired)
            {
                ClearCmbCallback Delegate = new ClearCmbCallback(ClearCmb);
                BeginInvoke(Delegate, new object[] { Cmb });
            }
            else
            {
                Cmb.Items.Clear();
            }
        }
        /// <summary>
        /// The posted value must lie within the bar's Minimum..Maximum when it runs, or the
        /// ProgressBar throws. The upload keeps to this by setting Maximum to FileSize first and
        /// reporting block start offsets, which are always below it.
        /// </summary>
        public void SetProg(ProgressBar ProgBar, Int32 Val)
        {
            if (ProgBar.InvokeRequired)
            {
                SetProgCallback Delegate = new SetProgCallback(SetProg);
                BeginInvoke(Delegate, new object[] { ProgBar, Val });
            }
            else
            {
                ProgBar.Value = Val;
            }
        }
        /// <summary>
        /// Same pattern as SetText, for a button's Enabled state.
        /// </summary>
        private void EnableBtn(Button Btn, bool fEnable)
        {
            if (Btn.InvokeRequired)
            {
                EnableBtnCallback Delegate = new EnableBtnCallback(EnableBtn);
                BeginInvoke(Delegate, new object[] { Btn, fEnable });
            }
            else
            {
                Btn.Enabled = fEnable;
            }
        }
        /// <summary>
        /// Same pattern for a whole group box; disabling a group disables every control inside it.
        /// </summary>
        private void EnableGrp(GroupBox Grp, bool fEnable)
        {
            if (Grp.InvokeRequired)
            {
                EnableGrpCallback Delegate = new EnableGrpCallback(EnableGrp);
                BeginInvoke(Delegate, new object[] { Grp, fEnable });
            }
            else
            {
                Grp.Enabled = fEnable;
            }
        }
        /// <summary>
        /// Index -1 clears the selection. A new index on CmbMacAdrs raises its SelectedIndexChanged
        /// on the UI thread.
        /// </summary>
        private void SetIndex(ComboBox Cmb, int Index)
        {
            if (Cmb.InvokeRequired)
            {
                SetIndexCallback Delegate = new SetIndexCallback(SetIndex);
                BeginInvoke(Delegate, new object[] { Cmb, Index });
            }
            else
            {
                Cmb.SelectedIndex = Index;
            }
        }

        /// <summary>
        /// Walks pData in rows of up to 16 bytes starting at offsets 0, 16, 32 and so on. For each
        /// row it picks the format with exactly as many [XX] fields as bytes remain. For DataLength
        /// 20 the first row has 16 fields and the second has 4 (bytes 16–19); DataLength 0 runs no
        /// row at all.
        /// </summary>
        private void OutputString(byte[] pData, ushort DataLength)
        {
            // i is ulong and the loop keeps it below DataLength, so DataLength - i never goes
            // negative and each branch test works.
            for (ulong i = 0; i < DataLength; i = i + 16)
            {
                if (DataLength - i >= 16)
                {
                    string.Format(
                        "[{0:X2}][{1:X2}][{2:X2}][{3:X2}][{4:X2}][{5:X2}][{6:X2}][{7:X2}][{8:X2}][{9:X2}][{10:X2}][{11:X2}][{12:X2}][{13:X2}][{14:X2}][{15:X2}]\n",
                        pData[i], pData[i + 1], pData[i + 2], pData[i + 3], pData[i + 4], pData[i + 5], pData[i + 6], pData[i + 7]
                        , pData[i + 8], pData[i + 9], pData[i + 10], pData[i + 11], pData[i + 12], pData[i + 13], pData[i + 14], pData[i + 15]);
                }
                else
                {
                    if (DataLength - i >= 15)
                    {
                        string.Format(
                            "[{0:X2}][{1:X2}][{2:X2}][{3:X2}][{4:X2}][{5:X2}][{6:X2}][{7:X2}][{8:X2}][{9:X2}][{10:X2}][{11:X2}][{12:X2}][{13:X2}][{14:X2}]\n",
                            pData[i], pData[i + 1], pData[i + 2], pData[i + 3], pData[i + 4], pData[i + 5], pData[i + 6], pData[i + 7]
                            , pData[i + 8], pData[i + 9], pData[i + 10], pData[i + 11], pData[i + 12], pData[i + 13], pData[i + 14]);
                    }
                    else
                    {
                        if (DataLength - i >= 14)
                        {
                            string.Format(
                                "[{0:X2}][{1:X2}][{2:X2}][{3:X2}][{4:X2}][{5:X2}][{6:X2}][{7:X2}][{8:X2}][{9:X2}][{10:X2}][{11:X2}][{12:X2}][{13:X2}]\n",
                                pData[i], pData[i + 1], pData[i + 2], pData[i + 3], pData[i + 4], pData[i + 5], pData[i + 6], pData[i + 7]
                                , pData[i + 8], pData[i + 9], pData[i + 10], pData[i + 11], pData[i + 12], pData[i + 13]);
                        }
                        else
                        {
                            if (DataLength - i >= 13)
                            {
                                string.Format(
                                    "[{0:X2}][{1:X2}][{2:X2}][{3:X2}][{4:X2}][{5:X2}][{6:X2}][{7:X2}][{8:X2}][{9:X2}][{10:X2}][{11:X2}][{12:X2}]\n",
                                    pData[i], pData[i + 1], pData[i + 2], pData[i + 3], pData[i + 4], pData[i + 5], pData[i + 6], pData[i + 7]
                                    , pData[i + 8], pData[i + 9], pData[i + 10], pData[i + 11], pData[i + 12]);
                            }
                            else
                            {
                                if (DataLength - i >= 12)
                                {
                                    string.Format(
                                        "[{0:X2}][{1:X2}][{2:X2}][{3:X2}][{4:X2}][{5:X2}][{6:X2}][{7:X2}][{8:X2}][{9:X2}][{10:X2}][{11:X2}]\n",
                                        pData[i], pData[i + 1], pData[i + 2], pData[i + 3], pData[i + 4], pData[i + 5], pData[i + 6], pData[i + 7]
                                        , pData[i + 8], pData[i + 9], pData[i + 10], pData[i + 11]);
                                }
                                else
                                {
                                    if (DataLength - i >= 11)
                                    {
                                        string.Format(
                                            "[{0:X2}][{1:X2}][{2:X2}][{3:X2}][{4:X2}][{5:X2}][{6:X2}][{7:X2}][{8:X2}][{9:X2}][{10:X2}]\n",
                                            pData[i], pData[i + 1], pData[i + 2], pData[i + 3], pData[i + 4], pData[i + 5], pData[i + 6], pData[i + 7]
                                            , pData[i + 8], pData[i + 9], pData[i + 10]);
                                    }
                                    else
                                    {
                                        if (DataLength - i >= 10)
                                        {
                                            string.Format(
                                                "[{0:X2}][{1:X2}][{2:X2}][{3:X2}][{4:X2}][{5:X2}][{6:X2}][{7:X2}][{8:X2}][{9:X2}]\n",
                                                pData[i], pData[i + 1], pData[i + 2], pData[i + 3], pData[i + 4], pData[i + 5], pData[i + 6], pData[i + 7]
                                                , pData[i + 8], pData[i + 9]);
                                        }
                                        else
                                        {
                                            if (DataLength - i >= 9)
                                            {
                                                string.Format(
                                                    "[{0:X2}][{1:X2}][{2:X2}][{3:X2}][{4:X2}][{5:X2}][{6:X2}][{7:X2}][{8:X2}]\n",
                                                    pData[i], pData[i + 1], pData[i + 2], pData[i + 3], pData[i + 4], pData[i + 5], pData[i + 6], pData[i + 7]
                                                    , pData[i + 8]);
                                            }
                                            else
                                            {
                                                if (DataLength - i >= 8)
                                                {
                                                    string.Format(
                                                        "[{0:X2}][{1:X2}][{2:X2}][{3:X2}][{4:X2}][{5:X2}][{6:X2}][{7:X2}]\n",
                                                        pData[i], pData[i + 1], pData[i + 2], pData[i + 3], pData[i + 4], pData[i + 5], pData[i + 6], pData[i + 7]);
                                                }
                                                else
                                                {
                                                    if (DataLength - i >= 7)
                                                    {
                                                        string.Format(
                                                            "[{0:X2}][{1:X2}][{2:X2}][{3:X2}][{4:X2}][{5:X2}][{6:X2}]\n",
                                                            pData[i], pData[i + 1], pData[i + 2], pData[i + 3], pData[i + 4], pData[i + 5], pData[i + 6]);
                                                    }
                                                    else
                                                    {
                                                        if (DataLength - i >= 6)
                                                        {
                                                            string.Format(
                                                                "[{0:X2}][{1:X2}][{2:X2}][{3:X2}][{4:X2}][{5:X2}]\n",
                                                                pData[i], pData[i + 1], pData[i + 2], pData[i + 3], pData[i + 4], pData[i + 5]);
                                                        }
                                                        else
                                                        {
                                                            if (DataLength - i >= 5)
                                                            {
                                                                string.Format(
                                                                    "[{0:X2}][{1:X2}][{2:X2}][{3:X2}][{4:X2}]\n",
                                                                    pData[i], pData[i + 1], pData[i + 2], pData[i + 3], pData[i + 4]);
                                                            }
                                                            else
                                                            {
                                                                if (DataLength - i >= 4)
                                                                {
                                                                    string.Format(
                                                                        "[{0:X2}][{1:X2}][{2:X2}][{3:X2}]\n",
                                                                        pData[i], pData[i + 1], pData[i + 2], pData[i + 3]);
                                                                }
                                                                else
                                                                {
                                                                    if (DataLength - i >= 3)
                                                                    {
                                                                        string.Format(
                                                                            "[{0:X2}][{1:X2}][{2:X2}]\n",
                                                                            pData[i], pData[i + 1], pData[i + 2]);
                                                                    }
                                                                    else
                                                                    {
                                                                        if (DataLength - i >= 2)
                                                                        {
                                                                            string.Format(
                                                                                "[{0:X2}][{1:X2}]\n",
                                                                                pData[i], pData[i + 1]);
                                                                        }
                                                                        else
                                                                        {
                                                                            // Smallest case: exactly one byte left, as with
                                                                            // DataLength 17, whose second row holds only
                                                                            // pData[16].
                                                                            if(DataLength-i >=1)
                                                                            {
                                                                                string.Format(
                                                                                    "[{0:X2}]\n",
                                                                                    pData[i]);
                                                                            }
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Fills CmbComPort from the values under HARDWARE\DEVICEMAP\SERIALCOMM; each value's data,
        /// not its name, is the port name listed. It is called from Load on the UI thread, so
        /// SetCmb adds items directly and the Items.Count check below already sees them.
        /// </summary>
        private void SearchCom()
        {
            ClearCmb(CmbComPort);
            string str;
            // レジストリを探してCOMポート名を取得する
            RegistryKey regkey = Registry.LocalMachine.OpenSubKey("HARDWARE\\DEVICEMAP\\SERIALCOMM", false);
            // If the key cannot be opened, the list stays empty.
            if (regkey != null)
            {
                string[] keyNames = regkey.GetValueNames();
                foreach (string key in keyNames)
                {
                    str = string.Empty;
                    if(key!=null)
                    {
                        str = (string)regkey.GetValue(key);
                    }
                    if(str != null)
                    {
                        SetCmb(CmbComPort, str);
                    }
                }
                if (CmbComPort.Items.Count > 0)
                {
                    CmbComPort.SelectedIndex = 0;
                }
                regkey.Close();
            }
        }
        /// <summary>
        /// Runs on the thread the SerialPort uses for its events, in two phases. First it drains
        /// bytes into readbuf from offset 0, sleeping 50 ms between reads and stopping after a read
        /// that found nothing, so a reply arriving in pieces separated by short gaps lands in one
        /// buffer. Then it walks the buffer frame by frame and sets events according to each
        /// command code.
        /// </summary>
        private void SerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            Int16 index = 0;
            Int16 rxsize = 0;
            Int32 i = 0;
            // The drain runs only while fOpen is true; if fOpen is already false, index stays 0
            // and nothing is parsed.
            while (fOpen)
            {
                // BytesToRead is taken fresh on each pass, and Read asks for exactly that many
                // bytes, so it does not wait for more.
                rxsize = (Int16)SerialPort.BytesToRead;
                SerialPort.Read(readbuf, index, rxsize);
                index += rxsize;

                // The pause gives the rest of a reply time to arrive. The loop ends only on a pass
                // that found zero bytes, so even a single burst costs one read plus one empty
                // pass, about 100 ms.
                Thread.Sleep(50);
                if (rxsize <= 0)
                {
                    break;
                }
            }
            if (index > 0)
            {
                do
                {
                    // Stops at a partial frame: either fewer than 12 header bytes remain, or the
                    // stated 8 + Length bytes are not all in the buffer. For example, with index
                    // 20 and a frame at 0 whose Length is 16, 0 + 8 + 16 = 24 > 20, so parsing
                    // ends and those bytes are not acted on.
                    if (i + 12 > index || i + 8 + readbuf[i + 6] * 256 + readbuf[i + 7] > index)
                    {
                        break;
                    }
                    CmdFormat CmdData;
                    // All fields are big-endian: byte i+0 is the most significant byte of the
                    // unique code, and each 16-bit field is high byte then low byte.
                    CmdData.UniqueCode = (UInt32)(readbuf[i + 0] * 256 * 256 * 256 + readbuf[i + 1] * 256 * 256 + readbuf[i + 2] * 256 + readbuf[i + 3]);
                    CmdData.CommandCode = (UInt16)(readbuf[i + 4] * 256 + readbuf[i + 5]);
                    CmdData.Length = (UInt16)(readbuf[i + 6] * 256 + readbuf[i + 7]);
                    CmdData.HeaderChkSum = (UInt16)(readbuf[i + 8] * 256 + readbuf[i + 9]);
                    CmdData.DataChkSum = (UInt16)(readbuf[i + 10] * 256 + readbuf[i + 11]);
                    if (CmdData.UniqueCode == 0xD0F9EE5D)
                    {
                        // The 0x4000 branch counts 0x601A frames toward bMax601ACount. A 0x6018
                        // frame releases both the answer wait and the 0x0008 notify wait in
                        // SerialPort_DataSend; other codes with this bit set change nothing.
                        if ((CmdData.CommandCode & 0x4000) == 0x4000)
                        {
                            if (CmdData.CommandCode == 0x601A)
                            {
                                // With a target of 3, the third 0x601A frame since the last reset
                                // sets hEvent. A fourth does nothing, because only equality is
                                // tested.
                                b601ACount++;
                                if (b601ACount == bMax601ACount)
                                {
                                    hEvent.Set();
                                }
                            }
                            if (CmdData.CommandCode == 0x6018)
                            {
                                hEvent.Set();
                                hNotifyEvent.Set();
                            }
                        }
                        else
                        {
                            // Reached only when bit 0x4000 is clear. 0x20D3 never sets hEvent, so
                            // a 0x00D3 send is released only by another frame or by its 30 s
                            // timeout.
                            if ((CmdData.CommandCode & 0x2000) == 0x2000)
                            {
                                if (CmdData.CommandCode != 0x20D3)
                                {
                                    if (CmdData.CommandCode == 0x2008)
                                    {
                                        // A 0x2008 frame is left alone when payload byte 0 is 1,
                                        // byte 1 is 0 and byte 4 is 0x21, 0x22 or 0x26; the sender
                                        // then keeps waiting for a 0x6018 frame. These are the
                                        // values written at payload byte 27 by CmbMacAdrs_Changed,
                                        // GetVersion and the firmware header. Any other 0x2008
                                        // frame pulses hEvent.
                                        if ((readbuf[i + 12] != 1 || readbuf[i + 13] != 0 || readbuf[i + 16] != 0x21) &&
                                           (readbuf[i + 12] != 1 || readbuf[i + 13] != 0 || readbuf[i + 16] != 0x22) &&
                                           (readbuf[i + 12] != 1 || readbuf[i + 13] != 0 || readbuf[i + 16] != 0x26))
                                        {
                                            // Set followed at once by Reset releases a thread
                                            // already blocked in WaitOne, but a wait that starts
                                            // afterwards does not see the signal.
                                            hEvent.Set();
                                            hEvent.Reset();
                                        }
                                    }
                                    else
                                    {
                                        // For 0x2025, hEvent is set only if payload byte 0 is not
                                        // 1. When it is 1, the 30 s wait of a 0x0025 send
                                        // continues until the counted 0x601A frames arrive.
                                        if (CmdData.CommandCode == 0x2025)
                                        {
                                            if (readbuf[i + 12] != 1)
                                            {
                                                hEvent.Set();
                                            }
                                        }
                                        else
                                        {
                                            // Every other 0x2xxx answer releases the sender.
                                            hEvent.Set();
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // Each frame, whatever its code, is copied out whole and passed to
                    // OutputString, and i then advances by 8 + Length to the next frame. The
                    // do-while ends when i lands exactly on index; the checks at the top stop it
                    // before a frame could run past the data.
                    byte[] data = new byte[8 + CmdData.Length];
                    Array.Copy(readbuf, i, data, 0, 8 + CmdData.Length);
                    OutputString(data, (ushort)(8 + CmdData.Length));
                    i += (8 + CmdData.Length);
                } while (i != index);
            }
        }

        /// <summary>
        /// Sends one request and reports whether the awaited signal came in time. It waits up to 1
        /// s for hReadEvent (the previous caller's go-ahead) and resets it so the next sender waits
        /// on this caller. It clears hNotifyEvent and hEvent so no earlier signal counts, then
        /// builds, writes and waits. The caller must set hReadEvent once it is done with readbuf;
        /// otherwise the next send waits the full second.
        /// </summary>
        bool SerialPort_DataSend(CmdFormat CmdData, byte[] Data, UInt32 DataLength)
        {
            int i;
            // Fixed 4096-byte frame buffer. The largest frame built in this class is 12 + 1046
            // bytes, for a full firmware block.
            byte[] pFrame = new byte[4096];
            byte b = 0;
            bool fResult = false;

            hReadEvent.WaitOne(1000);
            hReadEvent.Reset();
            hNotifyEvent.Reset();
            hEvent.Reset();


            // With Length 0 no header is written (b stays 0) and only the raw Data bytes go out.
            // Every caller in this class sets Length to 4 + payload, so the header is always built
            // here.
            if (CmdData.Length > 0)
            {
                pFrame[0] = (byte)(CmdData.UniqueCode / 256 / 256 / 256);
                pFrame[1] = (byte)(CmdData.UniqueCode / 256 / 256);
                pFrame[2] = (byte)(CmdData.UniqueCode / 256);
                pFrame[3] = (byte)(CmdData.UniqueCode % 256);
                pFrame[4] = (byte)(CmdData.CommandCode / 256);
                pFrame[5] = (byte)(CmdData.CommandCode % 256);
                pFrame[6] = (byte)(CmdData.Length / 256);
                pFrame[7] = (byte)(CmdData.Length % 256);
                CmdData.HeaderChkSum = 0;
                // The header checksum is the 16-bit wrapping sum of bytes 0–7. For unique code
                // 0xD0EA83FC, command 0x000E and Length 4, the bytes D0 EA 83 FC 00 0E 00 04 sum
                // to 843 = 0x034B, giving 0x03 then 0x4B.
                for (i = 0; i < 8; i++)
                {
                    CmdData.HeaderChkSum = (UInt16)(CmdData.HeaderChkSum + pFrame[i]);
                }
                pFrame[8] = (byte)(CmdData.HeaderChkSum / 256);
                pFrame[9] = (byte)(CmdData.HeaderChkSum % 256);
                CmdData.DataChkSum = 0;
                // The payload checksum is built the same way: payload 00 01 gives 0x0001, and an
                // empty payload gives 0x0000.
                for (i = 0; i < DataLength; i++)
                {
                    CmdData.DataChkSum = (UInt16)(CmdData.DataChkSum + Data[i]);
                }
                pFrame[10] = (byte)(CmdData.DataChkSum / 256);
                pFrame[11] = (byte)(CmdData.DataChkSum % 256);
                b = 12;
            }

            // The payload follows the header at offset b.
            for (i = 0; i < DataLength; i++)
            {
                pFrame[b + i] = Data[i];
            }

            // Write blocks for up to the WriteTimeout set when opening (5000 ms) and throws a
            // TimeoutException if it expires.
            SerialPort.Write(pFrame, 0, b + (Int32)DataLength);

            OutputString(pFrame, (ushort)(b+DataLength));

            // Command codes 0x25 and 0xD3 take the 30 s path below; every other command waits 5 s
            // for hEvent.
            if ((CmdData.CommandCode != 0x25) && (CmdData.CommandCode != 0xD3))
            {
                bool fAnswer = hEvent.WaitOne(5000);
                // For 0x0008 the answer alone does not decide the result. Outside firmware upload,
                // the result is true only if hNotifyEvent arrives within a further 5 s; during
                // upload fResult stays false whatever comes back. A 0x0008 send can therefore take
                // about 1 + 5 + 5 s.
                if (CmdData.CommandCode == 0x08)
                {
                    if (fFirmup == false)
                    {
                        if (true == hNotifyEvent.WaitOne(5000))
                        {
                            fResult = true;
                        }
                    }
                }
                else
                {
                    fResult = fAnswer;
                }
            }
            else
            {
                // The 30 s wait for 0x0025 or 0x00D3 ends when hEvent is set, either by the 0x2025
                // rule or by the 0x601A count in the receive path.
                if (true == hEvent.WaitOne(30000))
                {
                    fResult = true;
                }
            }
            return fResult;
        }

        /// <summary>
        /// Asks the dongle for its address with command 0x000E. If payload byte 0 of the first
        /// frame in readbuf is 1, it shows payload bytes 1–8 as eight colon-separated hex pairs,
        /// the 23-character form every MAC parser here expects. Otherwise it clears fOpen, which
        /// BtnOpen_Click_Thread checks to decide that no device answered.
        /// </summary>
        private void GetMacAdrs()
        {
            CmdFormat CmdData;
            byte[] Data;
            UInt32 DataLength = 0;

            SetText(TxtMacAdrs, string.Empty);
            Data = new byte[DataLength];
            CmdData = new CmdFormat();
            CmdData.UniqueCode = 0xD0EA83FC;
            CmdData.CommandCode = 0x000E;
            CmdData.Length = (UInt16)(4 + DataLength);
            SerialPort_DataSend(CmdData, Data, DataLength);
            // readbuf[12] is payload byte 0, since the header takes bytes 0–11.
            if (readbuf[12] == 1)
            {
                SetText(TxtMacAdrs, string.Format("{0:X2}:{1:X2}:{2:X2}:{3:X2}:{4:X2}:{5:X2}:{6:X2}:{7:X2}"
                    , readbuf[13]
                    , readbuf[14]
                    , readbuf[15]
                    , readbuf[16]
                    , readbuf[17]
                    , readbuf[18]
                    , readbuf[19]
                    , readbuf[20]));
            }
            else
            {
                fOpen = false;
            }
            // readbuf has been read, so the next send may proceed.
            hReadEvent.Set();
        }
        /// <summary>
        /// Reads the dongle's mode with command 0x0107. On status 1 in payload byte 0, it fills the
        /// mode text and selects the sleep, channel and power lists from payload bytes 1–4.
        /// </summary>
        private void GetMode()
        {
            CmdFormat CmdData;
            byte[] Data;
            UInt32 DataLength = 0;

            SetText(TxtMode, string.Empty);
            Data = new byte[DataLength];
            CmdData = new CmdFormat();
            CmdData.UniqueCode = 0xD0EA83FC;
            CmdData.CommandCode = 0x0107;
            CmdData.Length = (UInt16)(4 + DataLength);
            SerialPort_DataSend(CmdData, Data, DataLength);
            if (readbuf[12] == 1)
            {
                // Mode codes 1, 2, 3 and 5 get their own labels; any other value shows the "not
                // set" text.
                switch (readbuf[13])
                {
                    case 1:
                        SetText(TxtMode, "PANコーディネータ");
                        break;
                    case 2:
                        SetText(TxtMode, "コーディネータ");
                        break;
                    case 3:
                        SetText(TxtMode, "エンドデバイス");
                        break;
                    case 5:
                        SetText(TxtMode, "Dual");
                        break;
                    default:
                        SetText(TxtMode, "未設定");
                        break;
                }
                // Payload bytes 2 and 4 are used directly as indices into the sleep list (2 items)
                // and the power list (3 items).
                SetIndex(CmbSleep, readbuf[14]);
                // Channel byte 255 clears the selection. Otherwise channel minus 4 is the index,
                // because CmbChannel lists channels 4 to 17: channel 10 selects index 6.
                if (readbuf[15] == 255)
                {
                    SetIndex(CmbChannel, -1);
                }
                else
                {
                    SetIndex(CmbChannel, readbuf[15] - 4);
                }
                SetIndex(CmbPower, readbuf[16]);
            }
            hReadEvent.Set();
        }
        /// <summary>
        /// Prepares shared state before any button can run: a 1500-byte readbuf, hEvent and
        /// hNotifyEvent unsignaled, and hReadEvent signaled so the first SerialPort_DataSend does
        /// not wait. Only BtnOpen and the port list stay usable; the close and search buttons and
        /// the child group stay disabled until a port opens.
        /// </summary>
        private void SG20Setting_Load(object sender, EventArgs e)
        {
            dwTimer = 0;
            AdminNo = 1;
            f601ACheck = false;
            readbuf = new byte[1500];
            SG20Setting.hEvent = new ManualResetEvent(false);
            SG20Setting.hReadEvent = new ManualResetEvent(false);
            SG20Setting.hReadEvent.Set();
            SG20Setting.hNotifyEvent = new ManualResetEvent(false);
            SG20Setting.hNotifyEvent.Reset();
            SearchCom();
            fOpen = false;
            fFirmup = false;
            BtnClose.Enabled = false;
            BtnParentSetting.Enabled = false;
            GrpChild.Enabled = false;
            // Channel 4 is preselected for the search request.
            CmbChannel.SelectedIndex = 0;
        }

        /// <summary>
        /// While the port is open, closing is cancelled and the close sequence runs instead. That
        /// sequence clears fOpen and calls Close again at its end, so the second FormClosing passes
        /// through.
        /// </summary>
        private void SG20Setting_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (fOpen == true)
            {
                e.Cancel = true;
                BtnClose_Click(sender, e);
            }
        }

        private void SG20Setting_FormClosed(object sender, FormClosedEventArgs e)
        {
        }

        /// <summary>
        /// Runs on a thread-pool thread through BtnOpen_Click; the body has no await, so it runs
        /// straight through to the end. It disables the UI, opens the port at 115200 baud, 8 data
        /// bits, no parity, one stop bit, no handshake and RTS on, then probes the dongle with
        /// GetMacAdrs. Only a successful probe reads the mode and enables the search and close
        /// controls.
        /// </summary>
        private async void BtnOpen_Click_Thread()
        {
            EnableGrp(GrpParent, false);
            EnableGrp(GrpChild, false);
            EnableBtn(BtnChildSetting, false);
            EnableBtn(BtnFirmup, false);
            SetText(TxtMessage, "開始中...");
            try
            {
                // The port name is read on the UI thread through Invoke, because this method runs
                // off it.
                SerialPort.PortName = (string)Invoke((Func<string>)(() => CmbComPort.GetItemText(CmbComPort.SelectedItem)));
                SerialPort.BaudRate = 115200;
                SerialPort.DataBits = 8;
                SerialPort.Parity = Parity.None;
                SerialPort.StopBits = StopBits.One;
                SerialPort.Handshake = Handshake.None;
                SerialPort.ReadTimeout = 5000;
                SerialPort.WriteTimeout = 5000;
                SerialPort.RtsEnable = true;
                SerialPort.Open();
                // Discarding both buffers right after opening keeps bytes left from before the
                // open from being taken as the probe's reply.
                SerialPort.DiscardInBuffer();
                SerialPort.DiscardOutBuffer();
                // Must be set before GetMacAdrs, because the receive loop drains nothing while
                // fOpen is false.
                fOpen = true;
                GetMacAdrs();
                if (fOpen == true)
                {
                    GetMode();
                    EnableBtn(BtnClose, true);
                    EnableBtn(BtnParentSetting, true);
                    EnableGrp(GrpParent, true);
                    EnableGrp(GrpChild, true);
                    EnableBtn(BtnOpen, false);
                    // Selects channel 4 again, after the channel GetMode reported.
                    SetIndex(CmbChannel, 0);
                }
                else
                {
                    // No answer: the port is closed and the form returns to its start state so
                    // another port can be chosen.
                    SerialPort.Close();
                    EnableBtn(BtnOpen, true);
                    EnableGrp(GrpParent, true);
                    EnableBtn(BtnClose, false);
                    EnableBtn(BtnParentSetting, false);
                    EnableGrp(GrpChild, false);
                    MessageBox.Show("SubGiga入出力ベースボードが見つかりません\nCOMポートを選択しなおしてください");
                }
            }
            catch(Exception Ex)
            {
                // On any exception, such as a port that cannot be opened, only GrpParent is
                // re-enabled.
                EnableGrp(GrpParent, true);
                MessageBox.Show(Ex.Message);
            }
            SetText(TxtMessage, "");
        }
        /// <summary>
        /// Moves the open sequence off the UI thread so its waits, which can last seconds per
        /// request, do not freeze the form. The await returns once BtnOpen_Click_Thread has
        /// finished.
        /// </summary>
        private async void BtnOpen_Click(object sender, EventArgs e)
        {
            await Task.Run(() =>
            {
                BtnOpen_Click_Thread();
            });
        }
        /// <summary>
        /// Runs off the UI thread. It first clears f601ACheck, so the SetIndex selection changes
        /// below send no queries, then pauses 2 s. It sends 0x0006 with 00 01, then 0x003B, then
        /// one 0x006A per listed child with its 8-byte MAC, then 0x000B, 0x0058 and 0x00D9,
        /// stopping at the first failure. Whatever the outcome, it closes the port if fOpen is set,
        /// restores the start state and closes the form.
        /// </summary>
        private async void BtnClose_Click_Thread()
        {
            EnableGrp(GrpParent, false);
            EnableGrp(GrpChild, false);
            EnableBtn(BtnChildSetting, false);
            EnableBtn(BtnFirmup, false);

            SetText(TxtMessage, "終了中...");
            f601ACheck = false;
            Thread.Sleep(2000);

            Invoke((MethodInvoker)delegate
            {
                PrgFirmup.Minimum = 0;
                PrgFirmup.Maximum = 7;
            });
            UInt16 i;
            CmdFormat CmdData;
            byte[] Data;
            UInt32 DataLength;
            bool fResult;

            string str;

            DataLength = 2;
            Data = new byte[DataLength];
            Data[0] = 0;
            Data[1] = 1;
            CmdData = new CmdFormat();
            CmdData.UniqueCode = 0xD0EA83FC;
            CmdData.CommandCode = 0x0006;
            CmdData.Length = (UInt16)(4 + DataLength);
            fResult = SerialPort_DataSend(CmdData, Data, DataLength);
            hReadEvent.Set();
            if (fResult == true)
            {
                DataLength = 0;
                Data = new byte[DataLength];
                CmdData = new CmdFormat();
                CmdData.UniqueCode = 0xD0EA83FC;
                CmdData.CommandCode = 0x003B;
                CmdData.Length = (UInt16)(4 + DataLength);
                fResult = SerialPort_DataSend(CmdData, Data, DataLength);
                hReadEvent.Set();
                if (fResult == true)
                {
                    DataLength = 8;
                    Data = new byte[DataLength];
                    // The item count is read through Invoke on each pass. The lambdas capture i,
                    // and since Invoke runs them before returning, each one sees the current i.
                    for (i = 0; i < (int)Invoke((Func<int>)(() => CmbMacAdrs.Items.Count)); i++)
                    {
                        SetIndex(CmbMacAdrs, i);
                        // Each entry must be in the 23-character XX:XX:… form: pairs are taken at
                        // offsets 0, 3, 6, …, 21 and parsed as hex.
                        str = (string)Invoke((Func<string>)(() => CmbMacAdrs.Items[i].ToString()));
                        Data[0] = byte.Parse(str.Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
                        Data[1] = byte.Parse(str.Substring(3, 2), System.Globalization.NumberStyles.HexNumber);
                        Data[2] = byte.Parse(str.Substring(6, 2), System.Globalization.NumberStyles.HexNumber);
                        Data[3] = byte.Parse(str.Substring(9, 2), System.Globalization.NumberStyles.HexNumber);
                        Data[4] = byte.Parse(str.Substring(12, 2), System.Globalization.NumberStyles.HexNumber);
                        Data[5] = byte.Parse(str.Substring(15, 2), System.Globalization.NumberStyles.HexNumber);
                        Data[6] = byte.Parse(str.Substring(18, 2), System.Globalization.NumberStyles.HexNumber);
                        Data[7] = byte.Parse(str.Substring(21, 2), System.Globalization.NumberStyles.HexNumber);

                        CmdData = new CmdFormat();
                        CmdData.UniqueCode = 0xD0EA83FC;
                        CmdData.CommandCode = 0x006A;
                        CmdData.Length = (UInt16)(4 + DataLength);
                        fResult = SerialPort_DataSend(CmdData, Data, DataLength);
                        hReadEvent.Set();
                        // The first child that fails ends the loop and skips the remaining steps.
                        if(fResult == false)
                        {
                            break;
                        }
                    }

                    if (fResult == true)
                    {
                        DataLength = 0;
                        Data = new byte[DataLength];
                        CmdData = new CmdFormat();
                        CmdData.UniqueCode = 0xD0EA83FC;
                        CmdData.CommandCode = 0x000B;
                        CmdData.Length = (UInt16)(4 + DataLength);
                        fResult = SerialPort_DataSend(CmdData, Data, DataLength);
                        hReadEvent.Set();
                        if (fResult == true)
                        {
                            // CmdData is reused with Data still the empty array, so 0x0058 and
                            // then 0x00D9 go out with no payload.
                            CmdData.UniqueCode = 0xD0EA83FC;
                            CmdData.CommandCode = 0x0058;
                            CmdData.Length = (UInt16)(4 + DataLength);
                            fResult = SerialPort_DataSend(CmdData, Data, DataLength);
                            hReadEvent.Set();
                            if (fResult == true)
                            {
                                CmdData.UniqueCode = 0xD0EA83FC;
                                CmdData.CommandCode = 0x00D9;
                                CmdData.Length = (UInt16)(4 + DataLength);
                                fResult = SerialPort_DataSend(CmdData, Data, DataLength);
                                hReadEvent.Set();
                            }
                        }
                    }
                }
            }
            // The port is closed only if fOpen is still set.
            if(fOpen == true)
            { 
                SerialPort.Close();
            }
            fOpen = false;
            EnableBtn(BtnOpen, true);
            EnableGrp(GrpParent, true);
            EnableBtn(BtnClose, false);
            EnableBtn(BtnParentSetting, false);
            EnableGrp(GrpChild, false);
            SetText(TxtMessage, "");
            // Close runs on the UI thread; since fOpen is now false, FormClosing no longer cancels
            // it.
            Invoke(new MethodInvoker(Close));
        }
        /// <summary>
        /// Starts the close sequence on a worker thread; FormClosing also calls this directly.
        /// </summary>
        private async void BtnClose_Click(object sender, EventArgs e)
        {
            await Task.Run(() =>
            {
                BtnClose_Click_Thread();
            });
        }

        /// <summary>
        /// Asks the selected child for its firmware version with a 0x0008 request whose payload
        /// byte 27 is 0x22. It shows the result when the first frame in readbuf is the 0x6018 frame
        /// carrying 0x22 at offset 44. It reads the selected MAC through Invoke, so it can run on
        /// any thread, but CmbMacAdrs must have a selection.
        /// </summary>
        private void GetVersion()
        {
            CmdFormat CmdData;
            byte[] Data;
            UInt32 DataLength;
            string str;
            byte[] MacAdrs;

            SetText(TxtFirmup, "");

            MacAdrs = new byte[8];
            str = (string)Invoke((Func<string>)(() => CmbMacAdrs.Items[CmbMacAdrs.SelectedIndex].ToString()));
            MacAdrs[0] = byte.Parse(str.Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
            MacAdrs[1] = byte.Parse(str.Substring(3, 2), System.Globalization.NumberStyles.HexNumber);
            MacAdrs[2] = byte.Parse(str.Substring(6, 2), System.Globalization.NumberStyles.HexNumber);
            MacAdrs[3] = byte.Parse(str.Substring(9, 2), System.Globalization.NumberStyles.HexNumber);
            MacAdrs[4] = byte.Parse(str.Substring(12, 2), System.Globalization.NumberStyles.HexNumber);
            MacAdrs[5] = byte.Parse(str.Substring(15, 2), System.Globalization.NumberStyles.HexNumber);
            MacAdrs[6] = byte.Parse(str.Substring(18, 2), System.Globalization.NumberStyles.HexNumber);
            MacAdrs[7] = byte.Parse(str.Substring(21, 2), System.Globalization.NumberStyles.HexNumber);

            // The 28-byte payload layout is shared with CmbMacAdrs_Changed, BtnChildSetting_Click
            // and the firmware header. Bytes 0–7 are FE 80 00 00 00 00 00 00 and 8–15 the child
            // MAC; 16–19 are 00 01 00 01; 20–21 hold the count of bytes after offset 22; byte 22
            // is 0xAA; 23–24 hold that count minus 3; 25–26 hold AdminNo; then the sub-command and
            // its arguments follow.
            DataLength = 28;
            Data = new byte[DataLength];
            Data[0] = 0xFE;
            Data[1] = 0x80;
            Data[2] = 0;
            Data[3] = 0;
            Data[4] = 0;
            Data[5] = 0;
            Data[6] = 0;
            Data[7] = 0;
            Data[8] = MacAdrs[0];
            Data[9] = MacAdrs[1];
            Data[10] = MacAdrs[2];
            Data[11] = MacAdrs[3];
            Data[12] = MacAdrs[4];
            Data[13] = MacAdrs[5];
            Data[14] = MacAdrs[6];
            Data[15] = MacAdrs[7];
            // Flips bit 0x02 of the first MAC byte and keeps the others: 0x00 becomes 0x02, and
            // 0x02 becomes 0x00.
            if ((Data[8] & 0x02) == 0x02)
            {
                Data[8] = (byte)(Data[8] & 0xFD);
            }
            else
            {
                Data[8] = (byte)(Data[8] | 0x02);
            }
            Data[16] = 0;
            Data[17] = 1;
            Data[18] = 0;
            Data[19] = 1;
            // For 28 bytes, 28 − 22 = 6 gives 00 06 here, and 6 − 3 = 3 gives 00 03 at bytes
            // 23–24.
            Data[20] = (byte)((DataLength - 22) / 256);
            Data[21] = (byte)((DataLength - 22) % 256);
            Data[22] = 0xAA;
            Data[23] = (byte)((DataLength - 22 - 3) / 256);
            Data[24] = (byte)((DataLength - 22 - 3) % 256);
            Data[25] = (byte)(AdminNo / 256);
            Data[26] = (byte)(AdminNo % 256);
            // With 0x22 here, the receive path lets a matching 0x2008 answer pass without
            // releasing the sender, so the send returns on the 0x6018 frame.
            Data[27] = 0x22;

            CmdData = new CmdFormat();
            CmdData.UniqueCode = 0xD0EA83FC;
            CmdData.CommandCode = 0x0008;
            CmdData.Length = (UInt16)(4 + DataLength);
            SerialPort_DataSend(CmdData, Data, DataLength);

            // readbuf[4..5] is the command code of the first frame, and offset 44 is its payload
            // byte 32. With 1 at offset 46 and 0x05 at 47, the text is "Ver. 1.05": {0:X} has no
            // padding and {1:X2} always gives two digits.
            if (readbuf[4] == 0x60 && readbuf[5] == 0x18 && readbuf[44] == 0x22 && readbuf[45] == 0x00)
            {
                str = String.Format("Ver. {0:X}.{1:X2}", readbuf[46], readbuf[47]);
                SetText(TxtFirmup, str);
            }
            // Incremented after every version request whether or not a reply came; 65535 wraps to
            // 1.
            AdminNo++;
            if (AdminNo == 65535)
            {
                AdminNo = 1;
            }
            hReadEvent.Set();
        }
        /// <summary>
        /// Runs off the UI thread and performs the whole search in order: 0x005F with the dongle
        /// settings, then 0x002D, 0x000A and 0x0025 (30 s wait). Next come 0x0011 to list children
        /// and 0x002C for each child, then 0x003A, 0x0025 again, 0x0011 and 0x0005. Most steps are
        /// retried once, and a false result ends the chain. Only if the final 0x0005 succeeds are
        /// selection queries enabled and the first child read.
        /// </summary>
        private async void BtnParentSetting_Click_Thread()
        {
            EnableGrp(GrpParent, false);
            EnableGrp(GrpChild, false);
            EnableBtn(BtnChildSetting, false);
            EnableBtn(BtnFirmup, false);

            SetText(TxtMessage, "検索中...");
            ClearCmb(CmbMacAdrs);
            SetIndex(CmbMode, -1);
            SetIndex(CmbChildChannel, -1);
            // Default device name shown until a child reports its own.
            SetText(TxtDeviceName, "SG2000");
            try
            {
                CmdFormat CmdData;
                byte[] Data;
                UInt32 DataLength;
                bool fResult;
                ushort i;

                string str;
                byte[] MacAdrs;
                ushort ChildMax;

                DataLength = 4;

                // Payload for 0x005F: 01, the sleep index, the channel (index + 4) and the power
                // index, all read together on the UI thread. With no channel selected, index 0 is
                // selected and channel 4 is sent.
                Data = new byte[DataLength];
                SetText(TxtMode, "PANコーディネータ");
                Data[0] = 1;
                Invoke((MethodInvoker)delegate
                {
                    Data[1] = (byte)CmbSleep.SelectedIndex;
                    if(CmbChannel.SelectedIndex == -1)
                    {
                        CmbChannel.SelectedIndex = 0;
                        Data[2] = 4;
                    }
                    else
                    {
                        Data[2] = (byte)(CmbChannel.SelectedIndex + 4);
                    }
                    Data[3] = (byte)(CmbPower.SelectedIndex);
                });

                CmdData = new CmdFormat();
                CmdData.UniqueCode = 0xD0EA83FC;
                CmdData.CommandCode = 0x005F;
                CmdData.Length = (UInt16)(4 + DataLength);
                fResult = SerialPort_DataSend(CmdData, Data, DataLength);
                hReadEvent.Set();
                // A single retry; its result is then overwritten by the 0x002D step, whose result
                // alone decides whether the search continues.
                if (fResult == false)
                {
                    fResult = SerialPort_DataSend(CmdData, Data, DataLength);
                    hReadEvent.Set();
                }

                DataLength = 0;
                Data = new byte[DataLength];
                CmdData = new CmdFormat();
                CmdData.UniqueCode = 0xD0EA83FC;
                CmdData.CommandCode = 0x002D;
                CmdData.Length = (UInt16)(4 + DataLength);
                fResult = SerialPort_DataSend(CmdData, Data, DataLength);
                hReadEvent.Set();
                if (fResult == false)
                {
                    fResult = SerialPort_DataSend(CmdData, Data, DataLength);
                    hReadEvent.Set();
                }

                if (fResult == true)
                {
                    DataLength = 2;
                    Data = new byte[DataLength];
                    // Sent big-endian: 0xBE then 0xEF.
                    UInt16 No = 0xBEEF;
                    Data[0] = (byte)(No / 256);
                    Data[1] = (byte)(No % 256);

                    CmdData = new CmdFormat();
                    CmdData.UniqueCode = 0xD0EA83FC;
                    CmdData.CommandCode = 0x000A;
                    CmdData.Length = (UInt16)(4 + DataLength);
                    fResult = SerialPort_DataSend(CmdData, Data, DataLength);
                    hReadEvent.Set();
                    if (fResult == false)
                    {
                        fResult = SerialPort_DataSend(CmdData, Data, DataLength);
                        hReadEvent.Set();
                    }
                    if (fResult == true)
                    {
                        // The counter is reset and the target read before the 0x0025 send, so the
                        // receive path's 0x601A count starts fresh. byte.Parse throws for text
                        // outside 0–255, which ends in the catch below.
                        b601ACount = 0;
                        bMax601ACount = byte.Parse((string)Invoke((Func<string>)(() => TxtMaxCount.Text)));

                        DataLength = 1;
                        Data = new byte[DataLength];
                        Data[0] = 1;
                        CmdData.UniqueCode = 0xD0EA83FC;
                        CmdData.CommandCode = 0x0025;
                        CmdData.Length = (UInt16)(4 + DataLength);
                        // Argument 1; SerialPort_DataSend gives 0x0025 its 30 s wait.
                        fResult = SerialPort_DataSend(CmdData, Data, DataLength);
                        hReadEvent.Set();
                        // No completion within 30 s: 0x0025 with argument 2 and 0x000B are sent
                        // with their results ignored, and fResult stays false, so the not-found
                        // message is shown.
                        if (fResult == false)
                        {
                            b601ACount = 0;
                            bMax601ACount = byte.Parse((string)Invoke((Func<string>)(() => TxtMaxCount.Text)));

                            DataLength = 1;
                            Data = new byte[DataLength];
                            Data[0] = 2;
                            CmdData.UniqueCode = 0xD0EA83FC;
                            CmdData.CommandCode = 0x0025;
                            CmdData.Length = (UInt16)(4 + DataLength);
                            SerialPort_DataSend(CmdData, Data, DataLength);
                            hReadEvent.Set();

                            DataLength = 0;
                            Data = new byte[DataLength];
                            CmdData = new CmdFormat();
                            CmdData.UniqueCode = 0xD0EA83FC;
                            CmdData.CommandCode = 0x000B;
                            CmdData.Length = (UInt16)(4 + DataLength);
                            SerialPort_DataSend(CmdData, Data, DataLength);
                        }
                        else
                        {
                            // A 2 s pause comes before the child list is requested with 0x0011.
                            Thread.Sleep(2000);

                            DataLength = 0;
                            Data = new byte[DataLength];
                            CmdData = new CmdFormat();
                            CmdData.UniqueCode = 0xD0EA83FC;
                            CmdData.CommandCode = 0x0011;
                            CmdData.Length = (UInt16)(4 + DataLength);
                            fResult = SerialPort_DataSend(CmdData, Data, DataLength);
                            if (fResult == true)
                            {
                                // Payload byte 2 (readbuf[14]) is the entry count. Entries of 13
                                // bytes start at readbuf[15] and their first 8 bytes are a MAC, so
                                // entry 1 begins at 28 and entry 2 at 41.
                                ChildMax = readbuf[14];
                                MacAdrs = new byte[8 * ChildMax];
                                // i steps by 8 through the flat MacAdrs array, so i / 8 is the
                                // entry number. Copying and listing stop after bMax601ACount
                                // entries: with 3 entries and a target of 1, only entry 0 is
                                // copied and listed.
                                for (i = 0; i < ChildMax * 8; i = (ushort)(i + 8))
                                {
                                    MacAdrs[i] = readbuf[15 + 13 * (i / 8) + 0];
                                    MacAdrs[i + 1] = readbuf[15 + 13 * (i / 8) + 1];
                                    MacAdrs[i + 2] = readbuf[15 + 13 * (i / 8) + 2];
                                    MacAdrs[i + 3] = readbuf[15 + 13 * (i / 8) + 3];
                                    MacAdrs[i + 4] = readbuf[15 + 13 * (i / 8) + 4];
                                    MacAdrs[i + 5] = readbuf[15 + 13 * (i / 8) + 5];
                                    MacAdrs[i + 6] = readbuf[15 + 13 * (i / 8) + 6];
                                    MacAdrs[i + 7] = readbuf[15 + 13 * (i / 8) + 7];
                                    str = string.Format("{0:X2}:{1:X2}:{2:X2}:{3:X2}:{4:X2}:{5:X2}:{6:X2}:{7:X2}"
                                    , MacAdrs[i + 0]
                                    , MacAdrs[i + 1]
                                    , MacAdrs[i + 2]
                                    , MacAdrs[i + 3]
                                    , MacAdrs[i + 4]
                                    , MacAdrs[i + 5]
                                    , MacAdrs[i + 6]
                                    , MacAdrs[i + 7]);
                                    SetCmb(CmbMacAdrs, str);
                                    if ((i / 8) + 1 == bMax601ACount)
                                    {
                                        break;
                                    }
                                }
                                hReadEvent.Set();
                                DataLength = 24;
                                Data = new byte[DataLength];
                                // A second pass over the same entries builds, for each, a 24-byte
                                // 0x002C payload: the 8 MAC bytes followed by the same bytes as 16
                                // lower-case ASCII hex characters.
                                for (i = 0; i < ChildMax * 8; i = (ushort)(i + 8))
                                {
                                    Data[0] = MacAdrs[i];
                                    Data[1] = MacAdrs[i + 1];
                                    Data[2] = MacAdrs[i + 2];
                                    Data[3] = MacAdrs[i + 3];
                                    Data[4] = MacAdrs[i + 4];
                                    Data[5] = MacAdrs[i + 5];
                                    Data[6] = MacAdrs[i + 6];
                                    Data[7] = MacAdrs[i + 7];
                                    // Each nibble becomes '0'–'9' (0x30 + n) or 'a'–'f' (0x61 + n
                                    // − 10). Byte 0xA3 gives 0x61 then 0x33, the text "a3".
                                    if (Data[0] / 16 < 10)
                                    {
                                        Data[8] = (byte)(0x30 + Data[0] / 16);
                                    }
                                    else
                                    {
                                        Data[8] = (byte)(0x61 + Data[0] / 16 - 10);
                                    }
                                    if (Data[0] % 16 < 10)
                                    {
                                        Data[9] = (byte)(0x30 + Data[0] % 16);
                                    }
                                    else
                                    {
                                        Data[9] = (byte)(0x61 + Data[0] % 16 - 10);
                                    }

                                    if (Data[1] / 16 < 10)
                                    {
                                        Data[10] = (byte)(0x30 + Data[1] / 16);
                                    }
                                    else
                                    {
                                        Data[10] = (byte)(0x61 + Data[1] / 16 - 10);
                                    }
                                    if (Data[1] % 16 < 10)
                                    {
                                        Data[11] = (byte)(0x30 + Data[1] % 16);
                                    }
                                    else
                                    {
                                        Data[11] = (byte)(0x61 + Data[1] % 16 - 10);
                                    }

                                    if (Data[2] / 16 < 10)
                                    {
                                        Data[12] = (byte)(0x30 + Data[2] / 16);
                                    }
                                    else
                                    {
                                        Data[12] = (byte)(0x61 + Data[2] / 16 - 10);
                                    }
                                    if (Data[2] % 16 < 10)
                                    {
                                        Data[13] = (byte)(0x30 + Data[2] % 16);
                                    }
                                    else
                                    {
                                        Data[13] = (byte)(0x61 + Data[2] % 16 - 10);
                                    }

                                    if (Data[3] / 16 < 10)
                                    {
                                        Data[14] = (byte)(0x30 + Data[3] / 16);
                                    }
                                    else
                                    {
                                        Data[14] = (byte)(0x61 + Data[3] / 16 - 10);
                                    }
                                    if (Data[3] % 16 < 10)
                                    {
                                        Data[15] = (byte)(0x30 + Data[3] % 16);
                                    }
                                    else
                                    {
                                        Data[15] = (byte)(0x61 + Data[3] % 16 - 10);
                                    }

                                    if (Data[4] / 16 < 10)
                                    {
                                        Data[16] = (byte)(0x30 + Data[4] / 16);
                                    }
                                    else
                                    {
                                        Data[16] = (byte)(0x61 + Data[4] / 16 - 10);
                                    }
                                    if (Data[4] % 16 < 10)
                                    {
                                        Data[17] = (byte)(0x30 + Data[4] % 16);
                                    }
                                    else
                                    {
                                        Data[17] = (byte)(0x61 + Data[4] % 16 - 10);
                                    }

                                    if (Data[5] / 16 < 10)
                                    {
                                        Data[18] = (byte)(0x30 + Data[5] / 16);
                                    }
                                    else
                                    {
                                        Data[18] = (byte)(0x61 + Data[5] / 16 - 10);
                                    }
                                    if (Data[5] % 16 < 10)
                                    {
                                        Data[19] = (byte)(0x30 + Data[5] % 16);
                                    }
                                    else
                                    {
                                        Data[19] = (byte)(0x61 + Data[5] % 16 - 10);
                                    }

                                    if (Data[6] / 16 < 10)
                                    {
                                        Data[20] = (byte)(0x30 + Data[6] / 16);
                                    }
                                    else
                                    {
                                        Data[20] = (byte)(0x61 + Data[6] / 16 - 10);
                                    }
                                    if (Data[6] % 16 < 10)
                                    {
                                        Data[21] = (byte)(0x30 + Data[6] % 16);
                                    }
                                    else
                                    {
                                        Data[21] = (byte)(0x61 + Data[6] % 16 - 10);
                                    }

                                    if (Data[7] / 16 < 10)
                                    {
                                        Data[22] = (byte)(0x30 + Data[7] / 16);
                                    }
                                    else
                                    {
                                        Data[22] = (byte)(0x61 + Data[7] / 16 - 10);
                                    }
                                    if (Data[7] % 16 < 10)
                                    {
                                        Data[23] = (byte)(0x30 + Data[7] % 16);
                                    }
                                    else
                                    {
                                        Data[23] = (byte)(0x61 + Data[7] % 16 - 10);
                                    }

                                    CmdData = new CmdFormat();
                                    CmdData.UniqueCode = 0xD0EA83FC;
                                    CmdData.CommandCode = 0x002C;
                                    CmdData.Length = (UInt16)(4 + DataLength);
                                    fResult = SerialPort_DataSend(CmdData, Data, DataLength);
                                    hReadEvent.Set();
                                    if (fResult == false)
                                    {
                                        fResult = SerialPort_DataSend(CmdData, Data, DataLength);
                                        hReadEvent.Set();
                                    }
                                    // Stops after a failed retry, or after as many entries as the
                                    // first pass listed.
                                    if (fResult == false)
                                    {
                                        break;
                                    }
                                    if ((i / 8) + 1 == bMax601ACount)
                                    {
                                        break;
                                    }
                                }
                                if (fResult == true)
                                {
                                    DataLength = 0;
                                    Data = new byte[DataLength];
                                    CmdData = new CmdFormat();
                                    CmdData.UniqueCode = 0xD0EA83FC;
                                    // Sent only after every 0x002C succeeded, and retried once.
                                    CmdData.CommandCode = 0x003A;
                                    CmdData.Length = (UInt16)(4 + DataLength);
                                    fResult = SerialPort_DataSend(CmdData, Data, DataLength);
                                    hReadEvent.Set();
                                    if (fResult == false)
                                    {
                                        fResult = SerialPort_DataSend(CmdData, Data, DataLength);
                                        hReadEvent.Set();
                                    }

                                    if (fResult == true)
                                    {
                                        // The 0x601A counter is reset again before 0x0025 with
                                        // argument 2.
                                        b601ACount = 0;
                                        bMax601ACount = byte.Parse((string)Invoke((Func<string>)(() => TxtMaxCount.Text)));

                                        DataLength = 1;
                                        Data = new byte[DataLength];
                                        Data[0] = 2;
                                        CmdData.UniqueCode = 0xD0EA83FC;
                                        CmdData.CommandCode = 0x0025;
                                        CmdData.Length = (UInt16)(4 + DataLength);
                                        fResult = SerialPort_DataSend(CmdData, Data, DataLength);
                                        hReadEvent.Set();
                                        if (fResult == false)
                                        {
                                            fResult = SerialPort_DataSend(CmdData, Data, DataLength);
                                            hReadEvent.Set();
                                        }

                                        if (fResult == true)
                                        {
                                            DataLength = 0;
                                            Data = new byte[DataLength];
                                            CmdData = new CmdFormat();
                                            CmdData.UniqueCode = 0xD0EA83FC;
                                            CmdData.CommandCode = 0x0011;
                                            CmdData.Length = (UInt16)(4 + DataLength);
                                            // The 0x0011 result is overwritten by the 0x0005 step,
                                            // whose result alone decides success.
                                            fResult = SerialPort_DataSend(CmdData, Data, DataLength);
                                            hReadEvent.Set();
                                            if (fResult == false)
                                            {
                                                fResult = SerialPort_DataSend(CmdData, Data, DataLength);
                                                hReadEvent.Set();
                                            }

                                            DataLength = 2;
                                            Data = new byte[DataLength];
                                            Data[0] = 0;
                                            Data[1] = 1;
                                            CmdData.UniqueCode = 0xD0EA83FC;
                                            CmdData.CommandCode = 0x0005;
                                            CmdData.Length = (UInt16)(4 + DataLength);
                                            fResult = SerialPort_DataSend(CmdData, Data, DataLength);
                                            hReadEvent.Set();
                                            if (fResult == false)
                                            {
                                                fResult = SerialPort_DataSend(CmdData, Data, DataLength);
                                                hReadEvent.Set();
                                            }
                                            if (fResult == true)
                                            {
                                                // Only from this point do selection changes query
                                                // children. The explicit calls fetch mode, channel,
                                                // name and version for the entry that SetCmb
                                                // selected.
                                                f601ACheck = true;
                                                CmbMacAdrs_Changed();
                                                GetVersion();
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                // Controls come back on both success and failure. On failure the child group is
                // disabled again and the not-found message is shown.
                EnableGrp(GrpParent, true);
                EnableGrp(GrpChild, true);
                EnableBtn(BtnChildSetting, true);
                EnableBtn(BtnFirmup, true);
                if (fResult == false)
                {
                    EnableBtn(BtnClose, true);
                    EnableBtn(BtnParentSetting, true);
                    EnableGrp(GrpParent, true);
                    EnableGrp(GrpChild, false);
                    EnableBtn(BtnOpen, false);
                    MessageBox.Show("デバイスが見つかりません\nチャンネルを選択しなおしてください");
                }
            }
            catch(Exception Ex)
            {
                // Any exception, including a bad TxtMaxCount or a MAC text that cannot be parsed,
                // re-enables both groups and the search button and shows the exception text.
                EnableGrp(GrpParent, true);
                EnableGrp(GrpChild, true);
                EnableBtn(BtnParentSetting, true);
                MessageBox.Show(Ex.Message);
            }
            SetText(TxtMessage, "");
        }
        /// <summary>
        /// The button is disabled on the UI thread before the worker starts, so a second click
        /// cannot start a parallel search. The worker re-enables it only on failure or exception.
        /// </summary>
        private async void BtnParentSetting_Click(object sender, EventArgs e)
        {
            BtnParentSetting.Enabled = false;
            await Task.Run(() =>
            {
                BtnParentSetting_Click_Thread();
            });
        }

        /// <summary>
        /// Reads the selected child's mode, channel and name with a 0x0008 request whose payload
        /// byte 27 is 0x21, and does nothing while f601ACheck is false. It makes up to three
        /// attempts 500 ms apart and stops at the first reply whose first frame is 0x6018 with 0x21
        /// at offset 44. It can run on the UI thread, from SelectedIndexChanged, or on a worker;
        /// control reads go through Invoke.
        /// </summary>
        void CmbMacAdrs_Changed()
        {
            CmdFormat CmdData;
            byte[] Data;
            UInt32 DataLength;
            string str;
            byte[] MacAdrs;
            byte[] ParentMac;
            bool fResult = false;
            byte j = 0;

            if (f601ACheck == false)
            {
                return;
            }
            do
            {
                // The fields are cleared at the start of each attempt, so a failed query leaves
                // them empty.
                SetIndex(CmbMode, -1);
                SetIndex(CmbChildChannel, -1);
                SetText(TxtDeviceName, "SG2000");
                MacAdrs = new byte[8];
                str = (string)Invoke((Func<string>)(() => CmbMacAdrs.Items[CmbMacAdrs.SelectedIndex].ToString()));
                MacAdrs[0] = byte.Parse(str.Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
                MacAdrs[1] = byte.Parse(str.Substring(3, 2), System.Globalization.NumberStyles.HexNumber);
                MacAdrs[2] = byte.Parse(str.Substring(6, 2), System.Globalization.NumberStyles.HexNumber);
                MacAdrs[3] = byte.Parse(str.Substring(9, 2), System.Globalization.NumberStyles.HexNumber);
                MacAdrs[4] = byte.Parse(str.Substring(12, 2), System.Globalization.NumberStyles.HexNumber);
                MacAdrs[5] = byte.Parse(str.Substring(15, 2), System.Globalization.NumberStyles.HexNumber);
                MacAdrs[6] = byte.Parse(str.Substring(18, 2), System.Globalization.NumberStyles.HexNumber);
                MacAdrs[7] = byte.Parse(str.Substring(21, 2), System.Globalization.NumberStyles.HexNumber);
                ParentMac = new byte[8];
                // TxtMacAdrs must hold the 23-character form written by GetMacAdrs, or these
                // parses throw.
                str = (string)Invoke((Func<string>)(() => TxtMacAdrs.Text));
                 ParentMac[0] = byte.Parse(str.Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
                ParentMac[1] = byte.Parse(str.Substring(3, 2), System.Globalization.NumberStyles.HexNumber);
                ParentMac[2] = byte.Parse(str.Substring(6, 2), System.Globalization.NumberStyles.HexNumber);
                ParentMac[3] = byte.Parse(str.Substring(9, 2), System.Globalization.NumberStyles.HexNumber);
                ParentMac[4] = byte.Parse(str.Substring(12, 2), System.Globalization.NumberStyles.HexNumber);
                ParentMac[5] = byte.Parse(str.Substring(15, 2), System.Globalization.NumberStyles.HexNumber);
                ParentMac[6] = byte.Parse(str.Substring(18, 2), System.Globalization.NumberStyles.HexNumber);
                ParentMac[7] = byte.Parse(str.Substring(21, 2), System.Globalization.NumberStyles.HexNumber);

                DataLength = 28;
                Data = new byte[DataLength];
                Data[0] = 0xFE;
                Data[1] = 0x80;
                Data[2] = 0;
                Data[3] = 0;
                Data[4] = 0;
                Data[5] = 0;
                Data[6] = 0;
                Data[7] = 0;
                Data[8] = MacAdrs[0];
                Data[9] = MacAdrs[1];
                Data[10] = MacAdrs[2];
                Data[11] = MacAdrs[3];
                Data[12] = MacAdrs[4];
                Data[13] = MacAdrs[5];
                Data[14] = MacAdrs[6];
                Data[15] = MacAdrs[7];
                if ((Data[8] & 0x02) == 0x02)
                {
                    Data[8] = (byte)(Data[8] & 0xFD);
                }
                else
                {
                    Data[8] = (byte)(Data[8] | 0x02);
                }
                Data[16] = 0;
                Data[17] = 1;
                Data[18] = 0;
                Data[19] = 1;
                Data[20] = (byte)((DataLength - 22) / 256);
                Data[21] = (byte)((DataLength - 22) % 256);
                Data[22] = 0xAA;
                Data[23] = (byte)((DataLength - 22 - 3) / 256);
                Data[24] = (byte)((DataLength - 22 - 3) % 256);
                Data[25] = (byte)(AdminNo / 256);
                Data[26] = (byte)(AdminNo % 256);
                Data[27] = 0x21;

                CmdData = new CmdFormat();
                CmdData.UniqueCode = 0xD0EA83FC;
                CmdData.CommandCode = 0x0008;
                CmdData.Length = (UInt16)(4 + DataLength);
                SerialPort_DataSend(CmdData, Data, DataLength);

                // Offsets match GetVersion. Offset 46 is the mode: 2 selects index 0 and 3 selects
                // index 1, the same codes BtnChildSetting_Click writes as index + 2, while other
                // values leave it unselected. Offset 47 is the channel, shown at index channel −
                // 4.
                if (readbuf[4] == 0x60 && readbuf[5] == 0x18 && readbuf[44] == 0x21 && readbuf[45] == 0x00)
                {
                    if(readbuf[46] == 2)
                    {
                        SetIndex(CmbMode, 0);
                    }
                    else
                    {
                        if(readbuf[46] == 3)
                        {
                            SetIndex(CmbMode, 1);
                        }
                    }
                    SetIndex(CmbChildChannel, readbuf[47] - 4);

                    fResult = true;

                    // The 32-byte name field from offset 56 is decoded as Shift-JIS; zero bytes
                    // become NUL characters and stay in the text.
                    byte[] DeviceName = new byte[32];
                    Array.Copy(readbuf, 56, DeviceName, 0, 32);
                    SetText(TxtDeviceName, Encoding.GetEncoding("Shift-JIS").GetString(DeviceName));
                }
                // Incremented once per attempt, so three failed attempts advance it by 3.
                AdminNo++;
                if (AdminNo == 65535)
                {
                    AdminNo = 1;
                }
                // Releases the gate after each attempt, since each attempt makes its own send.
                hReadEvent.Set();
                if (fResult == true)
                {
                    break;
                }
                Thread.Sleep(500);
                j++;
            } while (j < 3);
        }

        /// <summary>
        /// Runs on the UI thread. The version is fetched after the mode query, and only when
        /// f601ACheck allows it.
        /// </summary>
        private void CmbMacAdrs_SelectedIndexChanged(object sender, EventArgs e)
        {
            CmbMacAdrs_Changed();
            if (f601ACheck == true)
            {
                GetVersion();
            }
        }
        /// <summary>
        /// Writes mode, channel, parent address and name to the selected child in one 0x0008
        /// request whose payload byte 27 is 0x20. It runs on the UI thread, so the form waits
        /// through the send. A mode and a channel must both be selected first.
        /// </summary>
        private void BtnChildSetting_Click(object sender, EventArgs e)
        {
            CmdFormat CmdData;
            byte[] Data;
            UInt32 DataLength;
            string str;

            if (CmbMode.SelectedIndex == -1 || CmbChildChannel.SelectedIndex == -1)
            {
                MessageBox.Show("動作モードとチャンネルを選択してください");
                return;
            }
            GrpParent.Enabled = false;
            GrpChild.Enabled = false;

            SetText(TxtMessage, "設定中...");
            byte[] MacAdrs = new byte[8];
            str = CmbMacAdrs.Items[CmbMacAdrs.SelectedIndex].ToString();
            MacAdrs[0] = byte.Parse(str.Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
            MacAdrs[1] = byte.Parse(str.Substring(3, 2), System.Globalization.NumberStyles.HexNumber);
            MacAdrs[2] = byte.Parse(str.Substring(6, 2), System.Globalization.NumberStyles.HexNumber);
            MacAdrs[3] = byte.Parse(str.Substring(9, 2), System.Globalization.NumberStyles.HexNumber);
            MacAdrs[4] = byte.Parse(str.Substring(12, 2), System.Globalization.NumberStyles.HexNumber);
            MacAdrs[5] = byte.Parse(str.Substring(15, 2), System.Globalization.NumberStyles.HexNumber);
            MacAdrs[6] = byte.Parse(str.Substring(18, 2), System.Globalization.NumberStyles.HexNumber);
            MacAdrs[7] = byte.Parse(str.Substring(21, 2), System.Globalization.NumberStyles.HexNumber);

            byte[] ParentMac = new byte[8];
            str = "";
            // The parent address is the dongle's own MAC for index 0 and all FF bytes for index 1.
            if (CmbMode.SelectedIndex == 0)
            {
                str = TxtMacAdrs.Text;
            }
            if (CmbMode.SelectedIndex == 1)
            {
                str = "FF:FF:FF:FF:FF:FF:FF:FF";
            }
            ParentMac[0] = byte.Parse(str.Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
            ParentMac[1] = byte.Parse(str.Substring(3, 2), System.Globalization.NumberStyles.HexNumber);
            ParentMac[2] = byte.Parse(str.Substring(6, 2), System.Globalization.NumberStyles.HexNumber);
            ParentMac[3] = byte.Parse(str.Substring(9, 2), System.Globalization.NumberStyles.HexNumber);
            ParentMac[4] = byte.Parse(str.Substring(12, 2), System.Globalization.NumberStyles.HexNumber);
            ParentMac[5] = byte.Parse(str.Substring(15, 2), System.Globalization.NumberStyles.HexNumber);
            ParentMac[6] = byte.Parse(str.Substring(18, 2), System.Globalization.NumberStyles.HexNumber);
            ParentMac[7] = byte.Parse(str.Substring(21, 2), System.Globalization.NumberStyles.HexNumber);

            // 71-byte payload: the common prefix, 0x20 at byte 27, 0x00, the mode code, the
            // channel, the parent MAC at 31–38 and a 32-byte name field at 39–70. The length
            // fields get 71 − 22 = 49 (00 31) and 46 (00 2E).
            DataLength = 39 + 32;
            Data = new byte[DataLength];
            Data[0] = 0xFE;
            Data[1] = 0x80;
            Data[2] = 0;
            Data[3] = 0;
            Data[4] = 0;
            Data[5] = 0;
            Data[6] = 0;
            Data[7] = 0;
            Data[8] = MacAdrs[0];
            Data[9] = MacAdrs[1];
            Data[10] = MacAdrs[2];
            Data[11] = MacAdrs[3];
            Data[12] = MacAdrs[4];
            Data[13] = MacAdrs[5];
            Data[14] = MacAdrs[6];
            Data[15] = MacAdrs[7];
            if ((Data[8] & 0x02) == 0x02)
            {
                Data[8] = (byte)(Data[8] & 0xFD);
            }
            else
            {
                Data[8] = (byte)(Data[8] | 0x02);
            }
            Data[16] = 0;
            Data[17] = 1;
            Data[18] = 0;
            Data[19] = 1;
            Data[20] = (byte)((DataLength - 22) / 256);
            Data[21] = (byte)((DataLength - 22) % 256);
            Data[22] = 0xAA;
            Data[23] = (byte)((DataLength - 22 - 3) / 256);
            Data[24] = (byte)((DataLength - 22 - 3) % 256);
            Data[25] = (byte)(AdminNo / 256);
            Data[26] = (byte)(AdminNo % 256);
            Data[27] = 0x20;
            Data[28] = 0x00;
            // Mode index 0 sends 2 and index 1 sends 3; channel index 0 sends 4.
            Data[29] = (byte)(CmbMode.SelectedIndex + 2);
            Data[30] = (byte)(CmbChildChannel.SelectedIndex + 4);
            Data[31] = ParentMac[0];
            Data[32] = ParentMac[1];
            Data[33] = ParentMac[2];
            Data[34] = ParentMac[3];
            Data[35] = ParentMac[4];
            Data[36] = ParentMac[5];
            Data[37] = ParentMac[6];
            Data[38] = ParentMac[7];
            byte i;

            // Name bytes beyond 32 are dropped; a shorter name leaves the rest of the field zero
            // from the array's creation.
            byte[] DeviceName = Encoding.GetEncoding("Shift-JIS").GetBytes(TxtDeviceName.Text);
            for (i = 0; i < DeviceName.Length && i < 32; i++)
            {
                Data[39 + i] = DeviceName[i];
            }

            CmdData = new CmdFormat();
            CmdData.UniqueCode = 0xD0EA83FC;
            CmdData.CommandCode = 0x0008;
            CmdData.Length = (UInt16)(4 + DataLength);
            SerialPort_DataSend(CmdData, Data, DataLength);
            // Advances the sequence value used by the next 0x0008 request; 65535 wraps to 1.
            AdminNo++;
            if(AdminNo == 65535)
            {
                AdminNo = 1;
            }
            hReadEvent.Set();
            GrpParent.Enabled = true;
            GrpChild.Enabled = true;
            SetText(TxtMessage, "");
            MessageBox.Show("設定を変更しました");
        }

        /// <summary>
        /// Runs on its own thread. It announces the image to the selected child with a 0x0008
        /// request whose payload byte 27 is 0x26, carrying a byte sum and the size. It then sends
        /// the image in 1024-byte blocks, each as its own 0x0008 request with a 22-byte prefix,
        /// pausing between blocks and moving the progress bar.
        /// </summary>
        private void BtnFirmup_Click_Thread()
        {
            CmdFormat CmdData;
            byte[] Data;
            UInt32 DataLength;
            UInt32 i, j, k;
            UInt32 BlockLength;
            string str;

            EnableGrp(GrpParent, false);
            EnableGrp(GrpChild, false);

            byte[] MacAdrs = new byte[8];
            str = (string)Invoke((Func<string>)(() => CmbMacAdrs.Items[CmbMacAdrs.SelectedIndex].ToString()));
            MacAdrs[0] = byte.Parse(str.Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
            MacAdrs[1] = byte.Parse(str.Substring(3, 2), System.Globalization.NumberStyles.HexNumber);
            MacAdrs[2] = byte.Parse(str.Substring(6, 2), System.Globalization.NumberStyles.HexNumber);
            MacAdrs[3] = byte.Parse(str.Substring(9, 2), System.Globalization.NumberStyles.HexNumber);
            MacAdrs[4] = byte.Parse(str.Substring(12, 2), System.Globalization.NumberStyles.HexNumber);
            MacAdrs[5] = byte.Parse(str.Substring(15, 2), System.Globalization.NumberStyles.HexNumber);
            MacAdrs[6] = byte.Parse(str.Substring(18, 2), System.Globalization.NumberStyles.HexNumber);
            MacAdrs[7] = byte.Parse(str.Substring(21, 2), System.Globalization.NumberStyles.HexNumber);

            // j sums every image byte as a UInt32; only its low 16 bits are sent, so a sum of
            // 0x012345 goes out as 23 45.
            j = 0;
            i = 0;
            while (i < FileSize)
            {
                j = j + FileData[i];
                i++;
            }
            // 35-byte payload: the length fields get 35 − 22 = 13 and 10. After 0x26 and a 0x00
            // come the 16-bit sum and the 32-bit size, both big-endian.
            DataLength = 35;
            Data = new byte[DataLength];
            Data[0] = 0xFE;
            Data[1] = 0x80;
            Data[2] = 0;
            Data[3] = 0;
            Data[4] = 0;
            Data[5] = 0;
            Data[6] = 0;
            Data[7] = 0;
            Data[8] = MacAdrs[0];
            Data[9] = MacAdrs[1];
            Data[10] = MacAdrs[2];
            Data[11] = MacAdrs[3];
            Data[12] = MacAdrs[4];
            Data[13] = MacAdrs[5];
            Data[14] = MacAdrs[6];
            Data[15] = MacAdrs[7];
            if ((Data[8] & 0x02) == 0x02)
            {
                Data[8] = (byte)(Data[8] & 0xFD);
            }
            else
            {
                Data[8] = (byte)(Data[8] | 0x02);
            }
            Data[16] = 0;
            Data[17] = 1;
            Data[18] = 0;
            Data[19] = 1;
            Data[20] = (byte)((DataLength - 22) / 256);
            Data[21] = (byte)((DataLength - 22) % 256);
            Data[22] = 0xAA;
            Data[23] = (byte)((DataLength - 22 - 3) / 256);
            Data[24] = (byte)((DataLength - 22 - 3) % 256);
            Data[25] = (byte)(AdminNo / 256);
            Data[26] = (byte)(AdminNo % 256);
            Data[27] = 0x26;
            Data[28] = 0;
            Data[29] = (byte)(j / 256);
            Data[30] = (byte)(j % 256);
            // The (byte) cast keeps the low 8 bits of each quotient, so a size of 2500 =
            // 0x000009C4 goes out as 00 00 09 C4.
            Data[31] = (byte)(FileSize / 256 /256/256);
            Data[32] = (byte)(FileSize / 256 / 256);
            Data[33] = (byte)(FileSize / 256);
            Data[34] = (byte)(FileSize % 256);

            CmdData = new CmdFormat();
            CmdData.UniqueCode = 0xD0EA83FC;
            CmdData.CommandCode = 0x0008;
            CmdData.Length = (UInt16)(4 + DataLength);
            SerialPort_DataSend(CmdData, Data, DataLength);
            AdminNo++;
            if (AdminNo == 65535)
            {
                AdminNo = 1;
            }
            hReadEvent.Set();

            // Set only after the header, so the header still waits for the notify and only the
            // data blocks skip that wait.
            fFirmup = true;
            // Block size. A 2500-byte image goes out as blocks of 1024, 1024 and 452 bytes at
            // offsets 0, 1024 and 2048.
            UInt32 size = 1024;
            i = 0;
            while (i < FileSize)
            {
                j = FileSize - i;
                if (j > size)
                {
                    j = size;
                }
                // The block prefix repeats the first 20 bytes of the header payloads, then the
                // block length at 20–21 (1024 gives 04 00), with the data from byte 22. A full
                // block is a 1046-byte payload with Length 1050.
                BlockLength = 22 + j;
                Data = new byte[BlockLength];
                Data[0] = 0xFE;
                Data[1] = 0x80;
                Data[2] = 0;
                Data[3] = 0;
                Data[4] = 0;
                Data[5] = 0;
                Data[6] = 0;
                Data[7] = 0;
                Data[8] = MacAdrs[0];
                Data[9] = MacAdrs[1];
                Data[10] = MacAdrs[2];
                Data[11] = MacAdrs[3];
                Data[12] = MacAdrs[4];
                Data[13] = MacAdrs[5];
                Data[14] = MacAdrs[6];
                Data[15] = MacAdrs[7];
                if ((Data[8] & 0x02) == 0x02)
                {
                    Data[8] = (byte)(Data[8] & 0xFD);
                }
                else
                {
                    Data[8] = (byte)(Data[8] | 0x02);
                }
                Data[16] = 0;
                Data[17] = 1;
                Data[18] = 0;
                Data[19] = 1;
                Data[20] = (byte)(j / 256);
                Data[21] = (byte)(j % 256);
                for (k = 0; k < j; k++)
                {
                    Data[22 + k] = FileData[i + k];
                }
                CmdData = new CmdFormat();
                CmdData.UniqueCode = 0xD0EA83FC;
                CmdData.CommandCode = 0x0008;
                CmdData.Length = (UInt16)(4 + BlockLength);
                SerialPort_DataSend(CmdData, Data, BlockLength);
                hReadEvent.Set();

                // Shows the block's start offset, so with 2500 bytes the bar reaches 2048 of 2500
                // before being reset to 0 at the end.
                SetProg(PrgFirmup, (int)i);
                // Waits 1.5 s after the first block and 0.1 s after each later one.
                if(i == 0)
                { 
                    Thread.Sleep(1500);
                }
                else
                {
                    Thread.Sleep(100);
                }

                // i advances by the full 1024 even after a short last block, which takes it past
                // FileSize and ends the loop.
                i = i + size;
            }

            // Cleared so that later 0x0008 requests wait for the notify again.
            fFirmup = false;
            SetText(TxtFirmup, "リセットしてください");
            SetProg(PrgFirmup, 0);
            EnableGrp(GrpParent, true);
            EnableGrp(GrpChild, true);
            MessageBox.Show("ファームアップしました\nアプリケーションを終了してください");

        }

        /// <summary>
        /// On the UI thread, loads the chosen file into FileData, sizes the progress bar to it and
        /// starts the upload on a new thread. Cancelling the dialog changes nothing. FileSize comes
        /// from FileInfo before the stream is opened.
        /// </summary>
        private void BtnFirmup_Click(object sender, EventArgs e)
        {
            openFileDialog.Filter = "files{*.*}|*.*";
            openFileDialog.InitialDirectory = Application.StartupPath;

            if (openFileDialog.ShowDialog() == DialogResult.Cancel)
            {
                return;
            }
            FileSize = (UInt32)(new FileInfo(openFileDialog.FileName)).Length;
            FileData = new byte[FileSize];
            Stream Istream = openFileDialog.OpenFile();
            if (Istream == null)
            {
                return;
            }
            Istream.Read(FileData, 0, (int)FileSize);
            Istream.Close();
            PrgFirmup.Minimum = 0;
            PrgFirmup.Maximum = (Int32)FileSize;

            Thread Thread = new Thread(BtnFirmup_Click_Thread);
            Thread.Start();
            return;
        }

        /// <summary>
        /// Ctrl+Shift+Alt+F10 shows the hidden sleep, power, child-count and device-name controls
        /// and returns true so the key goes no further; they stay visible until the form closes.
        /// Every other key gets the default handling.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            //F10キー（シフト、コントロール、オルト）を検知
            if (keyData == (Keys.F10 | Keys.Shift | Keys.Control | Keys.Alt))
            {
                label3.Visible = true;
                label5.Visible = true;
                label10.Visible = true;
                label9.Visible = true;
                CmbSleep.Visible = true;
                CmbPower.Visible = true;
                TxtMaxCount.Visible = true;
                TxtDeviceName.Visible = true;
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Each 500 ms tick flips TxtMessage's visibility, so the message blinks with a 1 s period.
        /// </summary>
        private void timer_Tick(object sender, EventArgs e)
        {
            if (dwTimer == 0)
            {
                TxtMessage.Visible = false;
                dwTimer = 1;
            }
            else
            {
                TxtMessage.Visible = true;
                dwTimer = 0;
            }
        }

        /// <summary>
        /// Disposing the designer container also disposes SerialPort and timer, since both were
        /// created with it.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the layout and wires events for SerialPort, the buttons, CmbMacAdrs, the timer
        /// and the form. Both channel lists hold channels 4 to 17 in order, matching the index + 4
        /// conversions elsewhere. CmbMode lists its two modes in the order that maps to codes 2 and
        /// 3. The sleep, power, child-count and device-name controls start hidden, TxtMaxCount
        /// starts as "1", and the timer starts enabled at 500 ms.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.GrpParent = new System.Windows.Forms.GroupBox();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.label2 = new System.Windows.Forms.Label();
            this.TxtMode = new System.Windows.Forms.TextBox();
            this.TxtMaxCount = new System.Windows.Forms.TextBox();
            this.BtnParentSetting = new System.Windows.Forms.Button();
            this.label10 = new System.Windows.Forms.Label();
            this.CmbChannel = new System.Windows.Forms.ComboBox();
            this.CmbPower = new System.Windows.Forms.ComboBox();
            this.label4 = new System.Windows.Forms.Label();
            this.CmbSleep = new System.Windows.Forms.ComboBox();
            this.label3 = new System.Windows.Forms.Label();
            this.TxtMacAdrs = new System.Windows.Forms.TextBox();
            this.label5 = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.BtnClose = new System.Windows.Forms.Button();
            this.BtnOpen = new System.Windows.Forms.Button();
            this.CmbComPort = new System.Windows.Forms.ComboBox();
            this.GrpChild = new System.Windows.Forms.GroupBox();
            this.TxtMessage = new System.Windows.Forms.TextBox();
            this.label8 = new System.Windows.Forms.Label();
            this.label11 = new System.Windows.Forms.Label();
            this.TxtFirmup = new System.Windows.Forms.TextBox();
            this.PrgFirmup = new System.Windows.Forms.ProgressBar();
            this.BtnFirmup = new System.Windows.Forms.Button();
            this.BtnChildSetting = new System.Windows.Forms.Button();
            this.TxtDeviceName = new System.Windows.Forms.TextBox();
            this.label9 = new System.Windows.Forms.Label();
            this.CmbChildChannel = new System.Windows.Forms.ComboBox();
            this.label7 = new System.Windows.Forms.Label();
            this.label6 = new System.Windows.Forms.Label();
            this.CmbMode = new System.Windows.Forms.ComboBox();
            this.CmbMacAdrs = new System.Windows.Forms.ComboBox();
            this.SerialPort = new System.IO.Ports.SerialPort(this.components);
            this.openFileDialog = new System.Windows.Forms.OpenFileDialog();
            this.timer = new System.Windows.Forms.Timer(this.components);
            this.GrpParent.SuspendLayout();
            this.groupBox1.SuspendLayout();
            this.GrpChild.SuspendLayout();
            this.SuspendLayout();
            // 
            // GrpParent
            // 
            this.GrpParent.Controls.Add(this.groupBox1);
            this.GrpParent.Controls.Add(this.TxtMaxCount);
            this.GrpParent.Controls.Add(this.BtnParentSetting);
            this.GrpParent.Controls.Add(this.label10);
            this.GrpParent.Controls.Add(this.CmbChannel);
            this.GrpParent.Controls.Add(this.CmbPower);
            this.GrpParent.Controls.Add(this.label4);
            this.GrpParent.Controls.Add(this.CmbSleep);
            this.GrpParent.Controls.Add(this.label3);
            this.GrpParent.Controls.Add(this.TxtMacAdrs);
            this.GrpParent.Controls.Add(this.label5);
            this.GrpParent.Controls.Add(this.label1);
            this.GrpParent.Controls.Add(this.BtnClose);
            this.GrpParent.Controls.Add(this.BtnOpen);
            this.GrpParent.Controls.Add(this.CmbComPort);
            this.GrpParent.Location = new System.Drawing.Point(12, 12);
            this.GrpParent.Name = "GrpParent";
            this.GrpParent.Size = new System.Drawing.Size(570, 87);
            this.GrpParent.TabIndex = 0;
            this.GrpParent.TabStop = false;
            this.GrpParent.Text = "USBホストドングル";
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.label2);
            this.groupBox1.Controls.Add(this.TxtMode);
            this.groupBox1.Location = new System.Drawing.Point(245, 49);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(38, 32);
            this.groupBox1.TabIndex = 2;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "親機(非表示)";
            this.groupBox1.Visible = false;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(13, 24);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(57, 12);
            this.label2.TabIndex = 5;
            this.label2.Text = "動作モード";
            // 
            // TxtMode
            // 
            this.TxtMode.Location = new System.Drawing.Point(139, 21);
            this.TxtMode.Name = "TxtMode";
            this.TxtMode.ReadOnly = true;
            this.TxtMode.Size = new System.Drawing.Size(151, 19);
            this.TxtMode.TabIndex = 6;
            // 
            // TxtMaxCount
            // 
            this.TxtMaxCount.Location = new System.Drawing.Point(460, 37);
            this.TxtMaxCount.Name = "TxtMaxCount";
            this.TxtMaxCount.Size = new System.Drawing.Size(55, 19);
            this.TxtMaxCount.TabIndex = 15;
            this.TxtMaxCount.Text = "1";
            this.TxtMaxCount.Visible = false;
            // 
            // BtnParentSetting
            // 
            this.BtnParentSetting.Location = new System.Drawing.Point(486, 56);
            this.BtnParentSetting.Name = "BtnParentSetting";
            this.BtnParentSetting.Size = new System.Drawing.Size(73, 23);
            this.BtnParentSetting.TabIndex = 13;
            this.BtnParentSetting.Text = "検索";
            this.BtnParentSetting.UseVisualStyleBackColor = true;
            this.BtnParentSetting.Click += new System.EventHandler(this.BtnParentSetting_Click);
            // 
            // label10
            // 
            this.label10.AutoSize = true;
            this.label10.Location = new System.Drawing.Point(333, 40);
            this.label10.Name = "label10";
            this.label10.Size = new System.Drawing.Size(121, 12);
            this.label10.TabIndex = 14;
            this.label10.Text = "監視子機(中継器)台数";
            this.label10.Visible = false;
            // 
            // CmbChannel
            // 
            this.CmbChannel.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.CmbChannel.FormattingEnabled = true;
            this.CmbChannel.Items.AddRange(new object[] {
            "4",
            "5",
            "6",
            "7",
            "8",
            "9",
            "10",
            "11",
            "12",
            "13",
            "14",
            "15",
            "16",
            "17"});
            this.CmbChannel.Location = new System.Drawing.Point(366, 57);
            this.CmbChannel.Name = "CmbChannel";
            this.CmbChannel.Size = new System.Drawing.Size(100, 20);
            this.CmbChannel.TabIndex = 10;
            // 
            // CmbPower
            // 
            this.CmbPower.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.CmbPower.FormattingEnabled = true;
            this.CmbPower.Items.AddRange(new object[] {
            "20 mW",
            "10 mW",
            "  1 mW"});
            this.CmbPower.Location = new System.Drawing.Point(460, 3);
            this.CmbPower.Name = "CmbPower";
            this.CmbPower.Size = new System.Drawing.Size(55, 20);
            this.CmbPower.TabIndex = 12;
            this.CmbPower.Visible = false;
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(283, 61);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(51, 12);
            this.label4.TabIndex = 9;
            this.label4.Text = "チャンネル";
            // 
            // CmbSleep
            // 
            this.CmbSleep.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.CmbSleep.FormattingEnabled = true;
            this.CmbSleep.Items.AddRange(new object[] {
            "無効",
            "有効"});
            this.CmbSleep.Location = new System.Drawing.Point(460, 19);
            this.CmbSleep.Name = "CmbSleep";
            this.CmbSleep.Size = new System.Drawing.Size(55, 20);
            this.CmbSleep.TabIndex = 8;
            this.CmbSleep.Visible = false;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(333, 25);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(109, 12);
            this.label3.TabIndex = 7;
            this.label3.Text = "HAN Sleep機能設定";
            this.label3.Visible = false;
            // 
            // TxtMacAdrs
            // 
            this.TxtMacAdrs.Location = new System.Drawing.Point(97, 58);
            this.TxtMacAdrs.Name = "TxtMacAdrs";
            this.TxtMacAdrs.ReadOnly = true;
            this.TxtMacAdrs.Size = new System.Drawing.Size(142, 19);
            this.TxtMacAdrs.TabIndex = 4;
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(333, 8);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(53, 12);
            this.label5.TabIndex = 11;
            this.label5.Text = "送信電力";
            this.label5.Visible = false;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(4, 61);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(66, 12);
            this.label1.TabIndex = 3;
            this.label1.Text = "MACアドレス";
            // 
            // BtnClose
            // 
            this.BtnClose.Location = new System.Drawing.Point(245, 17);
            this.BtnClose.Name = "BtnClose";
            this.BtnClose.Size = new System.Drawing.Size(75, 23);
            this.BtnClose.TabIndex = 2;
            this.BtnClose.Text = "終了";
            this.BtnClose.UseVisualStyleBackColor = true;
            this.BtnClose.Click += new System.EventHandler(this.BtnClose_Click);
            // 
            // BtnOpen
            // 
            this.BtnOpen.Location = new System.Drawing.Point(164, 17);
            this.BtnOpen.Name = "BtnOpen";
            this.BtnOpen.Size = new System.Drawing.Size(75, 23);
            this.BtnOpen.TabIndex = 1;
            this.BtnOpen.Text = "開始";
            this.BtnOpen.UseVisualStyleBackColor = true;
            this.BtnOpen.Click += new System.EventHandler(this.BtnOpen_Click);
            // 
            // CmbComPort
            // 
            this.CmbComPort.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.CmbComPort.FormattingEnabled = true;
            this.CmbComPort.Location = new System.Drawing.Point(4, 18);
            this.CmbComPort.Name = "CmbComPort";
            this.CmbComPort.Size = new System.Drawing.Size(121, 20);
            this.CmbComPort.TabIndex = 0;
            // 
            // GrpChild
            // 
            this.GrpChild.Controls.Add(this.TxtMessage);
            this.GrpChild.Controls.Add(this.label8);
            this.GrpChild.Controls.Add(this.label11);
            this.GrpChild.Controls.Add(this.TxtFirmup);
            this.GrpChild.Controls.Add(this.PrgFirmup);
            this.GrpChild.Controls.Add(this.BtnFirmup);
            this.GrpChild.Controls.Add(this.BtnChildSetting);
            this.GrpChild.Controls.Add(this.TxtDeviceName);
            this.GrpChild.Controls.Add(this.label9);
            this.GrpChild.Controls.Add(this.CmbChildChannel);
            this.GrpChild.Controls.Add(this.label7);
            this.GrpChild.Controls.Add(this.label6);
            this.GrpChild.Controls.Add(this.CmbMode);
            this.GrpChild.Controls.Add(this.CmbMacAdrs);
            this.GrpChild.Location = new System.Drawing.Point(12, 105);
            this.GrpChild.Name = "GrpChild";
            this.GrpChild.Size = new System.Drawing.Size(570, 121);
            this.GrpChild.TabIndex = 1;
            this.GrpChild.TabStop = false;
            this.GrpChild.Text = "SubGiga入出力ベースボード";
            // 
            // TxtMessage
            // 
            this.TxtMessage.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.TxtMessage.Font = new System.Drawing.Font("MS UI Gothic", 14.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.TxtMessage.Location = new System.Drawing.Point(285, 14);
            this.TxtMessage.Name = "TxtMessage";
            this.TxtMessage.ReadOnly = true;
            this.TxtMessage.Size = new System.Drawing.Size(274, 19);
            this.TxtMessage.TabIndex = 15;
            // 
            // label8
            // 
            this.label8.AutoSize = true;
            this.label8.Location = new System.Drawing.Point(4, 21);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(66, 12);
            this.label8.TabIndex = 14;
            this.label8.Text = "MACアドレス";
            // 
            // label11
            // 
            this.label11.AutoSize = true;
            this.label11.Location = new System.Drawing.Point(284, 94);
            this.label11.Name = "label11";
            this.label11.Size = new System.Drawing.Size(110, 12);
            this.label11.TabIndex = 13;
            this.label11.Text = "ファームウェアバージョン";
            // 
            // TxtFirmup
            // 
            this.TxtFirmup.Location = new System.Drawing.Point(396, 91);
            this.TxtFirmup.Name = "TxtFirmup";
            this.TxtFirmup.ReadOnly = true;
            this.TxtFirmup.Size = new System.Drawing.Size(81, 19);
            this.TxtFirmup.TabIndex = 12;
            // 
            // PrgFirmup
            // 
            this.PrgFirmup.Location = new System.Drawing.Point(285, 63);
            this.PrgFirmup.Name = "PrgFirmup";
            this.PrgFirmup.Size = new System.Drawing.Size(274, 23);
            this.PrgFirmup.TabIndex = 11;
            // 
            // BtnFirmup
            // 
            this.BtnFirmup.Location = new System.Drawing.Point(486, 89);
            this.BtnFirmup.Name = "BtnFirmup";
            this.BtnFirmup.Size = new System.Drawing.Size(73, 23);
            this.BtnFirmup.TabIndex = 10;
            this.BtnFirmup.Text = "ﾌｧｰﾑｱｯﾌﾟ";
            this.BtnFirmup.UseVisualStyleBackColor = true;
            this.BtnFirmup.Click += new System.EventHandler(this.BtnFirmup_Click);
            // 
            // BtnChildSetting
            // 
            this.BtnChildSetting.Location = new System.Drawing.Point(21, 92);
            this.BtnChildSetting.Name = "BtnChildSetting";
            this.BtnChildSetting.Size = new System.Drawing.Size(184, 23);
            this.BtnChildSetting.TabIndex = 9;
            this.BtnChildSetting.Text = "設定";
            this.BtnChildSetting.UseVisualStyleBackColor = true;
            this.BtnChildSetting.Click += new System.EventHandler(this.BtnChildSetting_Click);
            // 
            // TxtDeviceName
            // 
            this.TxtDeviceName.Location = new System.Drawing.Point(396, 43);
            this.TxtDeviceName.MaxLength = 32;
            this.TxtDeviceName.Name = "TxtDeviceName";
            this.TxtDeviceName.Size = new System.Drawing.Size(121, 19);
            this.TxtDeviceName.TabIndex = 8;
            this.TxtDeviceName.Visible = false;
            // 
            // label9
            // 
            this.label9.AutoSize = true;
            this.label9.Location = new System.Drawing.Point(302, 46);
            this.label9.Name = "label9";
            this.label9.Size = new System.Drawing.Size(55, 12);
            this.label9.TabIndex = 7;
            this.label9.Text = "デバイス名";
            this.label9.Visible = false;
            // 
            // CmbChildChannel
            // 
            this.CmbChildChannel.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.CmbChildChannel.FormattingEnabled = true;
            this.CmbChildChannel.Items.AddRange(new object[] {
            "4",
            "5",
            "6",
            "7",
            "8",
            "9",
            "10",
            "11",
            "12",
            "13",
            "14",
            "15",
            "16",
            "17"});
            this.CmbChildChannel.Location = new System.Drawing.Point(98, 66);
            this.CmbChildChannel.Name = "CmbChildChannel";
            this.CmbChildChannel.Size = new System.Drawing.Size(107, 20);
            this.CmbChildChannel.TabIndex = 4;
            // 
            // label7
            // 
            this.label7.AutoSize = true;
            this.label7.Location = new System.Drawing.Point(4, 70);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(51, 12);
            this.label7.TabIndex = 3;
            this.label7.Text = "チャンネル";
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point(4, 46);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(57, 12);
            this.label6.TabIndex = 2;
            this.label6.Text = "動作モード";
            // 
            // CmbMode
            // 
            this.CmbMode.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.CmbMode.FormattingEnabled = true;
            this.CmbMode.Items.AddRange(new object[] {
            "中継器",
            "エンドデバイス"});
            this.CmbMode.Location = new System.Drawing.Point(98, 42);
            this.CmbMode.Name = "CmbMode";
            this.CmbMode.Size = new System.Drawing.Size(107, 20);
            this.CmbMode.TabIndex = 1;
            // 
            // CmbMacAdrs
            // 
            this.CmbMacAdrs.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.CmbMacAdrs.FormattingEnabled = true;
            this.CmbMacAdrs.Location = new System.Drawing.Point(97, 18);
            this.CmbMacAdrs.Name = "CmbMacAdrs";
            this.CmbMacAdrs.Size = new System.Drawing.Size(142, 20);
            this.CmbMacAdrs.TabIndex = 0;
            this.CmbMacAdrs.SelectedIndexChanged += new System.EventHandler(this.CmbMacAdrs_SelectedIndexChanged);
            // 
            // SerialPort
            // 
            this.SerialPort.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(this.SerialPort_DataReceived);
            // 
            // openFileDialog
            // 
            this.openFileDialog.FileName = "openFileDialog1";
            // 
            // timer
            // 
            this.timer.Enabled = true;
            this.timer.Interval = 500;
            this.timer.Tick += new System.EventHandler(this.timer_Tick);
            // 
            // SG20Setting
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(594, 237);
            this.Controls.Add(this.GrpChild);
            this.Controls.Add(this.GrpParent);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.KeyPreview = true;
            this.Name = "SG20Setting";
            this.Text = "RS-SG2000設定";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.SG20Setting_FormClosing);
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.SG20Setting_FormClosed);
            this.Load += new System.EventHandler(this.SG20Setting_Load);
            this.GrpParent.ResumeLayout(false);
            this.GrpParent.PerformLayout();
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.GrpChild.ResumeLayout(false);
            this.GrpChild.PerformLayout();
            this.ResumeLayout(false);

        }

    }
}
