/*
 * Exercises the settings calls of a window's form against a Display test double: a helper sets
 * code page, command mode and a message, then reads the settings block, and each test checks the
 * four results and the bytes written into the block.
 */
using System.Text;
using Xunit;

namespace HPUpdate.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void SettersAreAnsweredAndTheSettingsBlockHoldsThem()
        {
            using (new Display(3, "010300"))
            using (var window = new Window())
            {
                var block = new sbyte[248];
                // All four calls succeed, and the block then holds code page 6 at offset 1,
                // command mode 2 at offset 2 and the message text from offset 129.
                Assert.Equal(new[] { true, true, true, true }, CallSettings(window, block));
                Assert.Equal(87, block[0]);
                Assert.Equal(6, block[1]);
                Assert.Equal(2, block[2]);
                Assert.Equal((sbyte)'W', block[129]);
            }
        }

        [Fact]
        public void EverySettingsCallFailsWhenTheDisplayDoesNotAnswer()
        {
            using (var display = new Display(3, "010300"))
            using (var window = new Window())
            {
                // After Freeze, every call, including the read, returns false.
                display.Freeze();
                Assert.Equal(new[] { false, false, false, false }, CallSettings(window, new sbyte[248]));
            }
        }

        // Sets code page 6, command mode 2 and message line 2, then reads the settings block of a
        // version 1.3 display.
        private static unsafe bool[] CallSettings(Window window, sbyte[] block)
        {
            // Pinning keeps the pointer valid while the read writes into the managed array.
            fixed (sbyte* settings = block)
            {
                return new[]
                {
                    window.Form.codepageSetvalue(6),
                    window.Form.commandmodeSetvalue(2),
                    window.Form.messageSetvalue(2, 0, Encoding.ASCII.GetBytes("WELCOME")),
                    window.Form.LCM960_OldVGetSetting(settings, 1.3f),
                };
            }
        }
    }
}
