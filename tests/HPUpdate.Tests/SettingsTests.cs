using System.Text;
using Xunit;

namespace HPUpdate.Tests
{
    public class SettingsTests
    {
        [Fact]
        public unsafe void SettersAreAnsweredAndTheSettingsBlockHoldsThem()
        {
            using (new Display(3, "010300"))
            using (var window = new Window())
            {
                Assert.True(window.Form.codepageSetvalue(6));
                Assert.True(window.Form.commandmodeSetvalue(2));
                Assert.True(window.Form.messageSetvalue(1, 0, Encoding.ASCII.GetBytes("WELCOME")));
                var block = new sbyte[248];
                fixed (sbyte* settings = block)
                {
                    Assert.True(window.Form.LCM960_OldVGetSetting(settings, 1.3f));
                }

                Assert.Equal(87, block[0]);
                Assert.Equal(6, block[1]);
                Assert.Equal(2, block[2]);
            }
        }

        [Fact]
        public unsafe void EverySettingsCallFailsWhenTheDisplayDoesNotAnswer()
        {
            using (var display = new Display(3, "010300"))
            using (var window = new Window())
            {
                display.Freeze();
                Assert.False(window.Form.codepageSetvalue(6));
                Assert.False(window.Form.commandmodeSetvalue(2));
                Assert.False(window.Form.messageSetvalue(1, 0, Encoding.ASCII.GetBytes("WELCOME")));
                var block = new sbyte[248];
                fixed (sbyte* settings = block)
                {
                    Assert.False(window.Form.LCM960_OldVGetSetting(settings, 1.3f));
                }
            }
        }
    }
}
