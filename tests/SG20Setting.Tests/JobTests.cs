/*
 * Drives each of the form's jobs end to end against the in-memory dongle and its three boards.
 * Each test creates a FormDriver, which shows a fresh form on the shared UI thread. The test then
 * picks and clicks controls by name and waits for control text or a message box to check. Some
 * tests also read the stub boards' own fields to confirm what the form sent. The tests run one at
 * a time, because the stub port writes SERIALCOMM registry values and every form shares one X
 * display.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace SG20Setting.Tests
{
    // One test for each of the form's jobs, on the stand-in dongle and boards.
    public class JobTests
    {
        /// <summary>
        /// Board A is the stub's relay (mode 2) on channel 4, with the dongle as its parent. Board
        /// B is an end device (mode 3), also on channel 4. The stub's third board, on channel 9,
        /// appears only in the split-frame test.
        /// </summary>
        const string BoardA = "00:11:22:33:44:55:66:A1";
        const string BoardB = "00:11:22:33:44:55:66:B2";

        /// <summary>
        /// Finds a stub board by its colon-separated MAC. BitConverter.ToString gives 00-11-…, so
        /// its hyphens become colons. Single throws unless exactly one board matches.
        /// </summary>
        static Stubs.Board Board(FormDriver driver, string mac)
        {
            return driver.Dongle.Boards.Single(b => BitConverter.ToString(b.Mac).Replace('-', ':') == mac);
        }

        [Fact]
        public void Start_lists_the_COM_ports_from_the_registry()
        {
            using (FormDriver driver = new FormDriver())
            {
                // COM1 and COM3 are the values the stub SerialPort constructor writes under
                // SERIALCOMM when the form creates its port.
                string[] ports = driver.Items("CmbComPort");
                Assert.Contains("COM3", ports);
                Assert.Contains("COM1", ports);
            }
        }

        [Fact]
        public void Open_shows_the_dongles_MAC()
        {
            using (FormDriver driver = new FormDriver())
            {
                driver.Open();
                // The stub answers command 0x000E with its Mac field, which starts as this value.
                Assert.Equal("00:11:22:33:44:55:66:01", driver.Text("TxtMacAdrs"));
            }
        }

        [Fact]
        public void A_frame_cut_across_two_reads_does_not_stop_the_dongles_answers()
        {
            using (FormDriver driver = new FormDriver())
            {
                driver.Open();
                // A board's join notice, cut after 10 of its 20 bytes.
                byte[] frame = { 0xD0, 0xF9, 0xEE, 0x5D, 0x60, 0x1A, 0x00, 0x0C, 0x03, 0x9A, 0x02, 0x28, 0x00, 0x11, 0x22, 0x33, 0x44, 0x55, 0x66, 0xC3 };
                // Each Receive queues its own burst with no delay, so the form gets two
                // DataReceived events. The first burst ends after the header sum, before the data
                // sum and the MAC.
                driver.Receive(frame.Take(10).ToArray());
                driver.Receive(frame.Skip(10).ToArray());
                // The search must still get every answer after the split frame. Board A's version
                // bytes 1 and 0x02 are expected to show as Ver. 1.02.
                driver.Search("4");
                Assert.Equal("Ver. 1.02", driver.Text("TxtFirmup"));
            }
        }

        [Fact]
        public void Open_on_a_port_with_nothing_attached_shows_not_found()
        {
            using (FormDriver driver = new FormDriver(false))
            {
                // COM1 opens in the stub, but Write forwards nothing from it to the dongle, so no
                // answer ever arrives.
                driver.Pick("CmbComPort", "COM1");
                driver.Click("BtnOpen");
                Assert.StartsWith("SubGiga入出力ベースボードが見つかりません", FormDriver.Message(15000));
                // No MAC was received, so the field is expected to stay empty.
                Assert.Equal("", driver.Text("TxtMacAdrs"));
            }
        }

        [Fact]
        public void Open_on_a_port_that_cannot_be_opened_says_so_and_lets_the_user_choose_again()
        {
            // A port still listed whose device is gone.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey("HARDWARE\\DEVICEMAP\\SERIALCOMM"))
            {
                // COM5 shows in the port list, but the stub's Open throws IOException for any name
                // other than COM3 or COM1.
                key.SetValue("\\Device\\Gone0", "COM5");
            }
            try
            {
                using (FormDriver driver = new FormDriver(false))
                {
                    driver.Pick("CmbComPort", "COM5");
                    driver.Click("BtnOpen");
                    Assert.Contains("COM5", FormDriver.Message(15000));
                    // The same form must still open COM3 after the failed attempt.
                    driver.Open();
                    Assert.Equal("00:11:22:33:44:55:66:01", driver.Text("TxtMacAdrs"));
                }
            }
            finally
            {
                // Removed even when the test fails, so later forms, such as the one in the
                // port-list test, do not list COM5.
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey("HARDWARE\\DEVICEMAP\\SERIALCOMM"))
                {
                    key.DeleteValue("\\Device\\Gone0");
                }
            }
        }

        [Fact]
        public void Search_shows_the_first_boards_settings_and_version()
        {
            using (FormDriver driver = new FormDriver())
            {
                driver.Open();
                driver.Pick("CmbChannel", "4");
                driver.Click("BtnParentSetting");
                // The version is asked for after the board's settings, once
                // the search has registered the boards, not while it runs.
                FormDriver.Until(() =>
                {
                    bool version = driver.Text("TxtFirmup") != "";
                    // Checked on every poll, so a version that shows before the board's settings
                    // fails the test at once instead of passing later.
                    Assert.False(version && driver.Text("CmbMode") == "", "the version was asked for during the search");
                    return version && driver.Text("TxtMessage") == "";
                }, 60000, "the search");
                // With TxtMaxCount left as the form sets it, only Board A is listed, although the
                // stub sends join notices for both boards on channel 4. Tests that need Board B
                // set the count to 2.
                Assert.Equal(new[] { BoardA }, driver.Items("CmbMacAdrs"));
                // Board A's mode 2 is expected to show as 中継器, and its channel 4 as 4.
                Assert.Equal("中継器", driver.Text("CmbMode"));
                Assert.Equal("4", driver.Text("CmbChildChannel"));
                Assert.Equal("Ver. 1.02", driver.Text("TxtFirmup"));
                // The stub sets this when it gets command 0x002C with Board A's MAC.
                Assert.True(Board(driver, BoardA).Registered);
            }
        }

        [Fact]
        public void Search_on_a_channel_without_boards_finds_none()
        {
            using (FormDriver driver = new FormDriver(false))
            {
                driver.Open();
                // The stub's 0x005F accepts channels 4 to 17, but none of its boards is on 5. So
                // 0x0025 sends no join notices, and 0x0011 lists zero boards.
                driver.Pick("CmbChannel", "5");
                driver.Click("BtnParentSetting");
                Assert.StartsWith("デバイスが見つかりません", FormDriver.Message(120000));
                Assert.Empty(driver.Items("CmbMacAdrs"));
            }
        }

        [Fact]
        public void Search_with_a_count_that_is_not_a_number_says_so_and_can_be_tried_again()
        {
            using (FormDriver driver = new FormDriver(false))
            {
                driver.Ui(() => driver.Find<TextBox>("TxtMaxCount").Text = "x");
                driver.Open();
                driver.Pick("CmbChannel", "4");
                driver.Click("BtnParentSetting");
                // Any non-empty message passes; its text is not checked.
                Assert.NotEqual("", FormDriver.Message(30000));

                // A valid count must let a normal search run on the same connection, without
                // opening the port again.
                driver.Ui(() => driver.Find<TextBox>("TxtMaxCount").Text = "1");
                driver.Search("4");
                Assert.Equal("Ver. 1.02", driver.Text("TxtFirmup"));
            }
        }

        [Fact]
        public void Choosing_another_board_shows_its_own_settings()
        {
            using (FormDriver driver = new FormDriver())
            {
                // A count of 2 lists both channel-4 boards, in the stub's order: A, then B.
                driver.Ui(() => driver.Find<TextBox>("TxtMaxCount").Text = "2");
                driver.OpenAndSearch("4");
                Assert.Equal(new[] { BoardA, BoardB }, driver.Items("CmbMacAdrs"));
                driver.Pick("CmbMacAdrs", BoardB);
                // Board B's stub fields are mode 3, channel 4, name END-2 and version 1, 0x05.
                // Text trims the name's zero padding before comparing.
                Assert.Equal("エンドデバイス", driver.Text("CmbMode"));
                Assert.Equal("4", driver.Text("CmbChildChannel"));
                Assert.Equal("END-2", driver.Text("TxtDeviceName"));
                Assert.Equal("Ver. 1.05", driver.Text("TxtFirmup"));
            }
        }

        [Fact]
        public void Setting_writes_the_boards_mode_channel_and_name()
        {
            using (FormDriver driver = new FormDriver())
            {
                driver.Ui(() => driver.Find<TextBox>("TxtMaxCount").Text = "2");
                driver.OpenAndSearch("4");
                // Board A, which the search selected, becomes an end device on the same channel
                // with a new name.
                driver.Pick("CmbMode", "エンドデバイス");
                driver.Pick("CmbChildChannel", "4");
                driver.Ui(() => driver.Find<TextBox>("TxtDeviceName").Text = "机A");
                driver.Click("BtnChildSetting");
                Assert.Equal("設定を変更しました", FormDriver.Message(15000));

                // Switching to B and back before checking expects Board A's fields to show what
                // was just written.
                driver.Pick("CmbMacAdrs", BoardB);
                driver.Pick("CmbMacAdrs", BoardA);
                Assert.Equal("エンドデバイス", driver.Text("CmbMode"));
                Assert.Equal("4", driver.Text("CmbChildChannel"));
                Assert.Equal("机A", driver.Text("TxtDeviceName"));
                // The stub's command 0x20 copies data bytes 31 to 38 straight into ParentMac. So
                // this is the same all-0xFF parent the stub gives its end-device boards.
                Assert.Equal(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF }, Board(driver, BoardA).ParentMac);
            }
        }

        [Fact]
        public void Setting_a_board_that_did_not_answer_asks_for_its_mode_and_channel()
        {
            using (FormDriver driver = new FormDriver())
            {
                driver.Ui(() => driver.Find<TextBox>("TxtMaxCount").Text = "2");
                driver.OpenAndSearch("4");
                // Board A moves to channel 5, out of the dongle's reach.
                driver.Pick("CmbChildChannel", "5");
                // The stub's 0x20 sets Board A's channel to 5 and Joined to false, since 5 differs
                // from the dongle's channel 4. From then on, requests to Board A get status 0 and
                // no 0x6018 reply.
                driver.Click("BtnChildSetting");
                Assert.Equal("設定を変更しました", FormDriver.Message(15000));
                driver.Pick("CmbMacAdrs", BoardB);
                driver.Pick("CmbMacAdrs", BoardA);
                // No settings reply came back from Board A, so the mode is expected to be blank.
                Assert.Equal("", driver.Text("CmbMode"));

                // With the mode blank, the form is expected to refuse the write. The board stays
                // on channel 5, and the controls stay usable for another try.
                driver.Click("BtnChildSetting");
                Assert.Equal("動作モードとチャンネルを選択してください", FormDriver.Message(15000));
                Assert.Equal(5, Board(driver, BoardA).Channel);
                Assert.True(driver.Ui(() => driver.Find<Button>("BtnChildSetting").Enabled && driver.Find<GroupBox>("GrpChild").Enabled));
            }
        }

        [Fact]
        public void Firmup_sends_the_file_to_the_board()
        {
            using (FormDriver driver = new FormDriver(false))
            {
                driver.OpenAndSearch("4");
                string file = Path.GetTempFileName();
                // A fixed seed gives the same 1500 bytes on every run.
                byte[] image = new byte[1500];
                new Random(7).NextBytes(image);
                File.WriteAllBytes(file, image);

                // What BtnFirmup_Click does once Mono's file dialog has given a file.
                driver.Ui(() =>
                {
                    driver.Form.FileData = File.ReadAllBytes(file);
                    driver.Form.FileSize = (uint)driver.Form.FileData.Length;
                    driver.Find<ProgressBar>("PrgFirmup").Maximum = image.Length;
                });
                MethodInfo firmup = typeof(SG20Setting).GetMethod("BtnFirmup_Click_Thread", BindingFlags.NonPublic | BindingFlags.Instance);
                // The method is private, so it is found by reflection. It runs on a new thread
                // rather than the UI thread, leaving the driver free to wait for its message box.
                new Thread(() => firmup.Invoke(driver.Form, null)).Start();

                Assert.StartsWith("ファームアップしました", FormDriver.Message(90000));
                Assert.Equal("リセットしてください", driver.Text("TxtFirmup"));
                Stubs.Board board = Board(driver, BoardA);
                // The stub's 0x26 records the expected size and sum and starts an empty image.
                // Each later 0x0008 payload to the board is appended raw until that size is
                // reached.
                Assert.Equal(image, board.Image.ToArray());
                // The same 16-bit sum as the stub's Sum: every byte added, then masked with
                // 0xFFFF.
                Assert.Equal(image.Sum(b => b) & 0xFFFF, board.ImageSum);
                File.Delete(file);
            }
        }

        [Fact]
        public void Close_unregisters_the_boards_and_closes()
        {
            using (FormDriver driver = new FormDriver())
            {
                driver.OpenAndSearch("4");
                driver.Click("BtnClose");
                FormDriver.Until(() => driver.Form.IsDisposed, 30000, "the form to close");
                // The stub clears Registered when it gets command 0x006A with the board's MAC.
                Assert.False(Board(driver, BoardA).Registered);
            }
        }

        [Fact]
        public void Closing_the_window_while_connected_unregisters_the_boards_first()
        {
            using (FormDriver driver = new FormDriver())
            {
                driver.OpenAndSearch("4");
                // Closes the form on the UI thread, instead of clicking BtnClose. The board is
                // still expected to be unregistered.
                driver.Ui(() => driver.Form.Close());
                FormDriver.Until(() => driver.Form.IsDisposed, 30000, "the form to close");
                Assert.False(Board(driver, BoardA).Registered);
            }
        }

        [Fact]
        public void Ctrl_Alt_Shift_F10_shows_the_hidden_settings()
        {
            using (FormDriver driver = new FormDriver())
            {
                // Hidden at the start, so the check after the key press shows that the keys
                // revealed it.
                Assert.False(driver.Ui(() => driver.Find<TextBox>("TxtMaxCount").Visible));
                driver.Press("ctrl+alt+shift+F10");
                FormDriver.Until(() => driver.Ui(() => driver.Find<TextBox>("TxtMaxCount").Visible), 5000, "the hidden settings");
                // The other controls that the same key press is expected to reveal.
                foreach (string name in new[] { "CmbSleep", "CmbPower", "TxtDeviceName", "label3", "label5", "label9", "label10" })
                {
                    Assert.True(driver.Ui(() => driver.Find<Control>(name).Visible), name);
                }
            }
        }
    }
}
