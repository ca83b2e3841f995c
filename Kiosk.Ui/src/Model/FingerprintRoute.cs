namespace Kiosk.Ui.Model
{
    using SessionService;
    using System;

    /// <summary>
    /// fingerprint route
    /// </summary>
    public class FingerprintRoute
    {
        /// <summary>
        /// Gets or sets the type of control to return to when fingerprint scan is invalid
        /// </summary>
        public Type InvalidControl { get; set; }

        /// <summary>
        /// Gets or sets the type of control to return to after fingerprint scan is completed
        /// </summary>
        public Type ReturnControl { get; set; }

        /// <summary>
        /// Gets or sets the Fingerprint Activity
        /// </summary>
        public iFingerprintActivity FingerprintActivity { get; set; }
    }
}
