using EvveVex.Model;

namespace EvveVex {
    /// <summary>
    /// Gives information about an application and its licence.
    /// </summary>
    public interface ILicenceManager {

        /// <summary>
        /// Gets the application's information, including its licence.
        /// </summary>
        ApplicationInformation GetApplicationInformation();

        /// <summary>
        /// Updates the licence with <paramref name="licenceKey"/> and returns the updated information.
        /// </summary>
        ApplicationInformation UpdateLicence(string licenceKey);
    }
}
