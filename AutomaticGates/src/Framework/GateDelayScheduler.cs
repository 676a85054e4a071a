namespace Stardew.Velrifen.AutomaticGates.Framework
{
    // When a delayed close falls due, in game-time milliseconds.
    public static class GateDelayScheduler
    {
        public static double GetDueMilliseconds(double now, int delay)
        {
            return now + delay;
        }

        /// <summary>
        /// Inclusive, so a close due on this very tick runs now.
        /// </summary>
        public static bool IsDue(double now, double due)
        {
            return now >= due;
        }
    }
}
