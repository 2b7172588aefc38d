/*
 * Checks how Form1 finds displays at start-up, on device-change messages and when a model is
 * selected. Each test starts display processes and a hidden Form1, reads the form's private fields
 * by reflection, and counts message boxes instead of showing them.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Xunit;

namespace HPUpdate.Tests
{
    public class FindingTests
    {
        [Fact]
        public void StartSelectsTheConnectedDisplayAndShowsItsVersion()
        {
            using (var display = new Display(5, "TD1.07"))
            using (var window = new Window())
            {
                // Only model 5's display process is running, so the start-up scan selects its
                // index and its port.
                Assert.Equal(5, window.Get<ComboBox>("DeviceList").SelectedIndex);
                Assert.Equal(display.Port, window.Text("COMPort_Label"));
                Assert.Equal("IXVEVO TD620 Display", window.Text("ModelCF"));
                Assert.Equal("TD1.07", window.Text("FirmwareCF"));
            }
        }

        [Fact]
        public void DeviceChangeMessagesRescanThePorts()
        {
            using (var window = new Window())
            {
                // No display process is running yet, so the start-up scan finds nothing.
                Assert.Equal("No Device", window.Text("ModelCF"));
                Assert.Equal(-1, window.Get<ComboBox>("DeviceList").SelectedIndex);
                string port;
                using (var display = new Display(2, "10300"))
                {
                    // The display registered after start-up, so only this arrival message makes
                    // the form scan again; the port fills slot 2, the model's index.
                    HandDeviceChange(window, 32768);
                    port = display.Port;
                    Assert.Equal(new[] { "", "", port, "", "", "" }, window.Ports());
                }

                // Disposing the display waits for it to exit and remove its registration, so this
                // second scan empties every slot.
                HandDeviceChange(window, 32772);
                Assert.Equal(new[] { "", "", "", "", "", "" }, window.Ports());
            }
        }

        private static void HandDeviceChange(Window window, int eventType)
        {
            // WndProc is invoked directly by reflection, so it reads this header, with 5 written
            // at offset 4, before the header is freed.
            var header = Marshal.AllocHGlobal(12);
            Marshal.WriteInt32(header, 4, 5);
            var message = Message.Create(window.Form.Handle, 537, (IntPtr)eventType, header);
            window.Call("WndProc", message);
            Marshal.FreeHGlobal(header);
        }

        /// <summary>
        /// Each row pairs a model's raw version reply with the text the form shows for it, and
        /// expects no message box.
        /// </summary>
        [Theory]
        [InlineData(0, "10203", "10.203")]
        [InlineData(0, "010203", "1.02.03")]
        [InlineData(1, "0001234567", "12.345")]
        [InlineData(4, "010500", "1.05.00")]
        public void ProbeFormatsEachModelsVersionReply(int model, string reply, string shown)
        {
            using (var display = new Display(model, reply))
            using (var window = new Window())
            {
                Assert.Equal(model, window.Get<ComboBox>("DeviceList").SelectedIndex);
                Assert.Equal(shown, window.Text("FirmwareCF"));
                Assert.Empty(window.Messages);
            }
        }

        [Fact]
        public void ProbeOfAModelWithoutPortSaysNoDeviceDetected()
        {
            using (var window = new Window())
            {
                window.Select(3);
                Assert.Equal("No Device Detected", window.Text("COMPort_Label"));
                Assert.Equal("", window.Text("ModelCF"));
                Assert.Equal("", window.Text("FirmwareCF"));
            }
        }

        [Fact]
        public void ProbeOfAPortThatCannotBeOpenedShowsTheError()
        {
            using (var window = new Window())
            {
                // Ports returns the form's own array, so this replaces model 0's port before the
                // probe runs.
                window.Ports()[0] = "/dev/no-such-port";
                window.Select(0);
                Assert.Single(window.Messages);
                Assert.Equal("", window.Text("ModelCF"));
            }
        }

        [Theory]
        [InlineData(@"usb\vid_03f0&pid_5039\poledisplay1", 4)]
        [InlineData(@"USB\VID_03F0&PID_1234\5&2A", -1)]
        [InlineData(@"USB\VID_03F0&PID_352", -1)]
        public unsafe void CheckVFDTypeKnowsTheModelsProductIds(string instanceId, int model)
        {
            fixed (char* id = instanceId)
            {
                // A lower-case id still matches model 5039 as index 4, while an unknown id or one
                // cut short gives -1.
                Assert.Equal(model, Module1.CheckVFDType(id, instanceId.Length));
            }
        }
    }
}
