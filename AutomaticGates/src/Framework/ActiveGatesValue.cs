namespace AutomaticGates.Framework
{
    // Which farmer opened a gate, and whether its close is waiting for the delay.
    public class ActiveGatesValue
    {
        /// <summary>
        /// Zero means the mod holds no open for this gate; CloseGate resets it to zero.
        /// </summary>
        public long PlayerID { get; set; }
        public bool Delayed { get; set; }
    }
}
