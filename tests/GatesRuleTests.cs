// Rule tests of AutomaticGates: nearness, double-gate halves, close delay and the stored gate key.
using System.Globalization;
using Microsoft.Xna.Framework;
using Stardew.Velrifen.AutomaticGates.Framework;
using Xunit;
using GatesMod = Stardew.Velrifen.AutomaticGates.ModEntry;

namespace LorvoTix.Tests;

public class GatesRuleTests
{
    [Fact]
    public void GateSafety_NearbyIsTheGateAndItsEightNeighbours_CounterpartIsTheNeighbourThatSeesItBack()
    {
        // Near means one tile or less on each axis: the tile itself and a diagonal neighbour
        // count, but two tiles off on either axis does not.
        Assert.True(GateSafetyPolicy.IsNearby(5, 5, 5, 5));
        Assert.True(GateSafetyPolicy.IsNearby(4, 6, 5, 5));
        Assert.False(GateSafetyPolicy.IsNearby(7, 5, 5, 5));
        Assert.False(GateSafetyPolicy.IsNearby(5, 3, 5, 5));

        // Each value gives a neighbour offset and the value that neighbour must hold. 100 looks
        // one tile right for 10, and 10 looks one tile left for 100, so the two see each other;
        // 500 and 1000 pair the same way, down and up.
        Assert.Equal((1, 0, 10), GateSafetyPolicy.GetCounterpart(100));
        Assert.Equal((-1, 0, 100), GateSafetyPolicy.GetCounterpart(10));
        Assert.Equal((0, 1, 1000), GateSafetyPolicy.GetCounterpart(500));
        Assert.Equal((0, -1, 500), GateSafetyPolicy.GetCounterpart(1000));
        // A value outside those four, such as 110, has no counterpart and gives null.
        Assert.Null(GateSafetyPolicy.GetCounterpart(110));
    }

    [Fact]
    public void GateDelay_FallsDueAtNowPlusDelay()
    {
        // The due time is now plus the delay, 1000 + 250 = 1250. A time is due at or after it, so
        // 1249 is not due and 1250 is, and a zero delay is due at once.
        double due = GateDelayScheduler.GetDueMilliseconds(1000, 250);
        Assert.Equal(1250, due);
        Assert.False(GateDelayScheduler.IsDue(1249, due));
        Assert.True(GateDelayScheduler.IsDue(1250, due));
        Assert.True(GateDelayScheduler.IsDue(1000, GateDelayScheduler.GetDueMilliseconds(1000, 0)));
    }

    [Fact]
    public void GateKeyAndVector_ParseInvariantUnderCommaCulture_RefuseBadCoordinates()
    {
        CultureInfo previous = CultureInfo.CurrentCulture;
        // German culture writes decimals with a comma, so parsing 1.5 with the current culture
        // would fail or misread it, and the key also splits its coordinates on a comma. The
        // culture is restored in finally because the process is shared.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            // The key reads as x,y|Location, here location Farm at 1.5, 20.
            Assert.True(GateKeyParser.TryParse("1.5,20|Farm", out GateKeyData parsed));
            Assert.Equal(new GateKeyData("Farm", 1.5f, 20), parsed);
            Assert.Equal(new Vector2(1.5f, 20), GatesMod.GetVector2("1.5,20"));
        }
        finally
        {
            CultureInfo.CurrentCulture = previous;
        }

        // TryParse refuses keys with no location, with a non-number or with one coordinate;
        // GetVector2 throws FormatException for the last two.
        Assert.False(GateKeyParser.TryParse("3,4", out _));
        Assert.False(GateKeyParser.TryParse("3,x|Farm", out _));
        Assert.False(GateKeyParser.TryParse("3|Farm", out _));
        Assert.Throws<FormatException>(() => GatesMod.GetVector2("3"));
        Assert.Throws<FormatException>(() => GatesMod.GetVector2("3,x"));
    }
}
