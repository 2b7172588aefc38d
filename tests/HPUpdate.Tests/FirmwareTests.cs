/*
 * Checks loading a firmware file into Form1 and flashing it into display processes through each
 * model's loader. Each test writes a file of random bytes seeded by its size and lets the form
 * load it. It then runs the update click handler directly and compares the flash file that the
 * display saves with the image, over the range that model's loader writes. One test instead checks
 * the error path when the display stops answering.
 */
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace HPUpdate.Tests
{
    public class FirmwareTests
    {
        private const string Completed = "The firmware updated has completed, the device needs to be restarted.";

        [Fact]
        public void AFirmwareFileOfTheModelsSizeIsTaken()
        {
            using (new Display(5, "TD1.07"))
            using (var window = new Window())
            {
                var image = window.LoadFirmware(262144, 262144);
                Assert.Equal(Path.Combine(Path.GetTempPath(), "firmware-262144.bin"), window.Get<TextBox>("FirmwareFile").Text);
                Assert.Equal("IXVEVO TD620 Display", window.Text("ModelUF"));
                Assert.Equal("firmware-262144", window.Text("FirmwareUF"));
                Assert.True(window.Get<Button>("UpdateVFDfirmware").Enabled);
                var tempBin = new byte[image.Length];
                // TempBin is a pointer field, so its address is read by IL and the loaded image is
                // copied back out of unmanaged memory for the comparison.
                Marshal.Copy(window.Address("TempBin"), tempBin, 0, tempBin.Length);
                Assert.Equal(image, tempBin);
            }
        }

        [Fact]
        public void AFileOfAnotherSizeIsRefused()
        {
            using (new Display(0, "010203"))
            using (var window = new Window())
            {
                // A 1000-byte file against a 65536-byte image is refused with one message box, and
                // the update button stays disabled.
                window.LoadFirmware(1000, 65536);
                Assert.Single(window.Messages);
                Assert.Equal("", window.Text("ModelUF"));
                Assert.False(window.Get<Button>("UpdateVFDfirmware").Enabled);
            }
        }

        /// <summary>
        /// The first and end values bound the bytes checked. Model 0's loader writes 126 blocks of
        /// 512 bytes, so the check ends at 64512. Model 1 with version 010203 takes the old words
        /// from 7164 up, and with 030100 the check starts at 4096. Model 5's starts at 8192.
        /// </summary>
        [Theory]
        [InlineData(0, "010203", 65536, 0)]
        [InlineData(1, "010203", 65536, 7164)]
        [InlineData(1, "030100", 65536, 4096)]
        [InlineData(5, "TD1.07", 262144, 8192)]
        public void UpdateFlashesTheImage(int model, string version, int size, int first)
        {
            using (var display = new Display(model, version))
            using (var window = new Window())
            {
                window.Select(model);
                var image = window.LoadFirmware(size, size);
                window.Update();
                Assert.Equal(Completed, window.Messages.Last());
                AssertFlashed(display, image, first, model == 0 ? 64512 : size);
            }
        }

        // A TD620's update leaves the progress bar's minimum at 1; an LD220's update after it
        // starts the bar at 0.
        [Fact]
        public void AnLD220UpdateRunsAfterATD620Update()
        {
            using (new Display(5, "TD1.07"))
            using (var display = new Display(0, "010203"))
            using (var window = new Window())
            {
                window.Select(5);
                window.LoadFirmware(262144, 262144);
                window.Update();
                window.Select(0);
                var image = window.LoadFirmware(65536, 65536);
                window.Update();
                Assert.Equal(new[] { Completed, Completed }, window.Messages);
                AssertFlashed(display, image, 0, 64512);
            }
        }

        // Models 3 and 4 write their product id records after the image; model 3 also sends its
        // font tables.
        [Theory]
        [InlineData(3, "3239", "unicode codepage 241 242 243 244")]
        [InlineData(4, "5039", "")]
        public void LCMUpdateWritesTheProductIdAndTheFontTables(int model, string pid, string tables)
        {
            // The --pid 0000 option makes the display report a wrong product id, so its "pid" line
            // shows the record that the update wrote.
            using (var display = new Display(model, "010300", "--pid 0000"))
            using (var window = new Window())
            {
                var image = window.LoadFirmware(524288, 524288);
                window.Update();
                Assert.Equal(new[] { Completed }, window.Messages);
                AssertFlashed(display, image, 16384, 524288);
                Assert.True(display.Printed("pid " + pid));
                // Model 4's row lists no tables, so All over the empty split is true.
                Assert.True(tables.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries).All(t => display.Printed("table " + t)));
            }
        }

        [Fact]
        public void UpdateFailsWhenPagesAreNoLongerAcknowledged()
        {
            using (var display = new Display(5, "TD1.07"))
            using (var window = new Window())
            {
                window.LoadFirmware(262144, 262144);
                var progress = window.Get<ProgressBar>("FUprogressBar");
                // Pauses the display once progress passes 10, so page acknowledgements stop
                // partway through while Update runs on this thread.
                var watcher = new Thread(() =>
                {
                    while (progress.Value <= 10)
                    {
                        Thread.Sleep(1);
                    }

                    display.Freeze();
                });
                watcher.Start();
                // Update returns only after the error path has run; the display's Dispose resumes
                // the paused process before closing its input, so it can exit.
                window.Update();
                watcher.Join();
                Assert.DoesNotContain(Completed, window.Messages);
                Assert.StartsWith("Error has occurred", window.Messages.Last());
                // After the failure the button is enabled again and the serial port is closed, so
                // another update can start.
                Assert.True(window.Get<Button>("UpdateVFDfirmware").Enabled);
                Assert.False(window.Get<SerialPort>("serialPort").IsOpen);
            }
        }

        // The stand-in's flash memory holds the file's bytes from first up to end.
        private static void AssertFlashed(Display display, byte[] image, int first, int end)
        {
            // Waits up to 10 s for the display to print the path where it saved its flash memory.
            var flash = File.ReadAllBytes(display.WaitFor("flash "));
            // For model 1's old protocol this compares bytes 7164 to 65535, which is 58372 bytes.
            Assert.Equal(image.Skip(first).Take(end - first), flash.Skip(first).Take(end - first));
        }
    }
}
