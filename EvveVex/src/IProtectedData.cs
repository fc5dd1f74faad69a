using BrimeVel.Common.Security;

namespace EvveVex {
    /// <summary>
    /// Encrypts and decrypts data that is stored by the application.
    /// </summary>
    public interface IProtectedData {

        /// <summary>
        /// Encrypts <paramref name="text"/> with the seed <paramref name="key"/>.
        /// </summary>
        string Encrypt(string text, byte[] key);

        /// <summary>
        /// Tries to decrypt <paramref name="text"/> that was encrypted with the seed <paramref name="key"/>.
        /// </summary>
        bool TryDecrypt(string text, byte[] key, out string decryptedText);
    }

    /// <summary>
    /// The default <see cref="IProtectedData"/>, using <see cref="EncryptionHelper"/>.
    /// </summary>
    internal sealed class DefaultProtectedData : IProtectedData {

        /// <inheritdoc />
        public string Encrypt(string text, byte[] key) => EncryptionHelper.Encrypt(text, key);

        /// <inheritdoc />
        public bool TryDecrypt(string text, byte[] key, out string decryptedText) => EncryptionHelper.TryDecrypt(text, key, out decryptedText);
    }
}
