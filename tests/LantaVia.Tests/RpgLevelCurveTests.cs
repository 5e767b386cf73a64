/*
 * Checks GetLevelForXp on each side of its level boundaries, for example 479 xp is level 1 and 480
 * is level 2.
 */
namespace LantaVia.Tests;

public class RpgLevelCurveTests
{
    [Theory]
    [InlineData(0, 1)]
    [InlineData(479, 1)]
    [InlineData(480, 2)]
    [InlineData(19_704, 15)]
    [InlineData(19_705, 16)]
    [InlineData(22_691, 17)]
    [InlineData(6_000_003_480, 98)]
    [InlineData(6_000_003_481, 99)]
    public void LevelFollowsTheEarlyTableThenTheGeometricTail(long xp, int level)
    {
        Assert.Equal(level, new RpgLevelCurve().GetLevelForXp(xp));
    }
}
