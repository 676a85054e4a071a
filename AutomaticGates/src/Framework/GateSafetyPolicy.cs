using System;

namespace Stardew.Velrifen.AutomaticGates.Framework
{
    // Whether a farmer stands in or beside a gate, and where a double gate's other half is.
    public static class GateSafetyPolicy
    {
        public static bool IsNearby(float farmerX, float farmerY, float gateX, float gateY)
        {
            // An inclusive one-tile box, so diagonals count: a farmer at (4,6) is near a gate at
            // (5,5).
            return Math.Abs(farmerX - gateX) <= 1 && Math.Abs(farmerY - gateY) <= 1;
        }

        // Fence.getDrawSum() adds 100 for a fence or gate on the right, 10 left, 500 below, 1000 above;
        // a half of a double gate sees only its other half, which sees it back.
        public static (int XOffset, int YOffset, int DrawSum)? GetCounterpart(int drawSum)
        {
            // Any other sum, such as 110 for neighbours on both sides, has no counterpart.
            return drawSum switch
            {
                100 => (1, 0, 10),
                10 => (-1, 0, 100),
                500 => (0, 1, 1000),
                1000 => (0, -1, 500),
                _ => null,
            };
        }
    }
}
