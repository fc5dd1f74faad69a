namespace BrimeVel.Common.Security {
    /// <summary>
    /// Message texts used by <see cref="EncryptionHelper"/>.
    /// </summary>
    internal static class EncryptionHelperMessages {

        /// <summary>
        /// The key is missing.
        /// </summary>
        internal const string KeyIsNull = "The key cannot be null.";

        /// <summary>
        /// The key size does not fit the algorithm.
        /// </summary>
        internal const string KeyIsNotValid = "The key is not valid for the encryption algorithm.";

        /// <summary>
        /// The text to decrypt is missing.
        /// </summary>
        internal const string EncryptedTextIsNullOrEmpty = "The encrypted text cannot be null or empty.";

        /// <summary>
        /// The encrypted data is too short to hold an initialization vector and salt.
        /// </summary>
        internal const string InvalidDecryptionRequest = "The encrypted text is not valid for decryption.";
    }
}
