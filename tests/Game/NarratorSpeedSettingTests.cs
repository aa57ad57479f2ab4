using Xunit;

namespace Tests.Game
{
    public class NarratorSpeedSettingTests
    {
        [Fact]
        public void FastestIsKeptAndValuesPastItReadBackAsDefault()
        {
            GameSettings.HoldForTests();
            try
            {
                GameSettings.NarratorSpeed = NarratorSpeedSetting.Fastest;
                Assert.Equal(NarratorSpeedSetting.Fastest, GameSettings.NarratorSpeed);

                // One past Fastest is outside the named values, so it reads back as Default and
                // not as the raw number.
                GameSettings.NarratorSpeed = NarratorSpeedSetting.Fastest + 1;
                Assert.Equal(NarratorSpeedSetting.Default, GameSettings.NarratorSpeed);
            }
            finally
            {
                GameSettings.ReleaseForTests();
            }
        }
    }
}
