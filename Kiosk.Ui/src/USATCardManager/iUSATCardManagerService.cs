using SessionService;
using System;

namespace USATCardManager
{
    /// <summary>
    /// Signs a stored-value card up with USAT's card-registration service.
    /// </summary>
    public interface iUSATCardManagerService
    {
        /// <summary>
        /// The answer to each RegisterNewCard: SUCCESS or ERROR with the service's message, or
        /// TIMEOUT.
        /// </summary>
        event EventHandler<CardRegistrationResult> RegistrationSubmitted;

        /// <summary>
        /// Returns at once; the answer comes through RegistrationSubmitted.
        /// </summary>
        void RegisterNewCard(CardRegistration registration);
    }
}
