using System;
using System.Collections.Generic;

namespace EvveVex.Model {
    /// <summary>
    /// Information about a licence.
    /// </summary>
    [Serializable]
    public class LicenceInformation {

        /// <summary>
        /// Creates an instance describing no licence.
        /// </summary>
        public LicenceInformation() { }

        /// <summary>
        /// Creates an instance with the given values.
        /// </summary>
        public LicenceInformation(int machineIdentifier, bool isOnRightMachine, DateTime utcExpiryTime, IDictionary<string, object> features) {
            MachineIdentifier = machineIdentifier;
            IsOnRightMachine = isOnRightMachine;
            UtcExpiryTime = utcExpiryTime;
            Features = features;
        }

        /// <summary>
        /// Gets or sets the identifier of the machine.
        /// </summary>
        public int MachineIdentifier { get; set; }

        /// <summary>
        /// Gets a value indicating whether the licence is for this machine.
        /// </summary>
        public bool IsOnRightMachine { get; private set; }

        /// <summary>
        /// Gets the expiry time (UTC) of the licence.
        /// </summary>
        public DateTime UtcExpiryTime { get; private set; }

        /// <summary>
        /// Gets the licensed features.
        /// </summary>
        public IDictionary<string, object> Features { get; private set; }

        /// <summary>
        /// Gets a value indicating whether the licence is valid: for this machine and not expired.
        /// </summary>
        public bool LicenceIsValid => IsOnRightMachine && UtcExpiryTime > DateTime.UtcNow;
    }

    /// <summary>
    /// Data of a licence update.
    /// </summary>
    [Serializable]
    public class LicenceUpdatedEventArgs : EventArgs {

        /// <summary>
        /// Creates an instance for <paramref name="licenceInformation"/>.
        /// </summary>
        public LicenceUpdatedEventArgs(LicenceInformation licenceInformation) {
            LicenceInformation = licenceInformation;
        }

        /// <summary>
        /// Gets the updated licence information.
        /// </summary>
        public LicenceInformation LicenceInformation { get; }
    }
}
