using System;

namespace Stardew.Velrifen.AutomaticGates.Framework
{
    // Whether a farmer stands in or beside a gate, and where a double gate's other half is.
    public static class GateSafetyPolicy
    {
        public static bool IsNearby(float farmerX, float farmerY, float gateX, float gateY)
        {
            return Math.Abs(farmerX - gateX) <= 1 && Math.Abs(farmerY - gateY) <= 1;
        }

        // Fence.getDrawSum() adds 100 for a fence on the right, 10 left, 500 below, 1000 above;
        // a half of a double gate has a post on one side only, and its other half mirrors it.
        public static (int XOffset, int YOffset, int DrawSum)? GetCounterpart(int drawSum)
        {
            return drawSum switch
            {
                10 => (1, 0, 100),
                100 => (-1, 0, 10),
                1000 => (0, 1, 500),
                500 => (0, -1, 1000),
                _ => null,
            };
        }
    }
}
