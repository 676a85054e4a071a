namespace Stardew.Velrifen.AutomaticGates.Framework
{
    // The API the host's validation suite reaches through GetApi().
    public class AutomaticGatesValidationApi
    {
        private readonly ModEntry mod;

        public AutomaticGatesValidationApi(ModEntry mod)
        {
            this.mod = mod;
        }

        /// <summary>
        /// Runs the gate fixture in the current location and returns true only if every step
        /// passed.
        /// </summary>
        public bool ValidateOpenAndClose()
        {
            return mod.ValidateAutomaticGate();
        }
    }
}
