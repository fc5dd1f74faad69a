using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace BrimeVel.Common.Security {
    /// <summary>
    /// Encryption and decryption utilities.
    /// </summary>
    public static class EncryptionHelper {

        /// <summary>
        /// Creates an object to use for synchronization across multiple threads.
        /// </summary>
        private static readonly Object ThreadLock = new Object();

        /// <summary>
        /// The minimum allowed salt byte length.
        /// </summary>
        private const int MinimumSaltLength = 64;

        /// <summary>
        /// The maximum allowed salt byte length.
        /// </summary>
        private const int MaximumSaltLength = 255;

        /// <summary>
        /// Generates a cryptographically random array of salt bytes.
        /// </summary>
        /// <returns>
        /// A <see cref="byte"/> array containing the generated salt.
        /// </returns>
        private static byte[] GenerateSalt() {
            // The generator is disposed on exit, so one instance serves both the size draw and the
            // salt bytes.
            using (var rng = new RNGCryptoServiceProvider()) {
                // Create a random number generator so we can introduce some randomness into our salt byte count
                var random = new byte[4];
                rng.GetBytes(random);
                // The upper bound passed to Next is exclusive, so the salt size falls in 64..255
                // inclusive. That range always fits in the single byte that the low four salt
                // bytes encode.
                var saltSize = new Random(BitConverter.ToInt32(random, 0)).Next(MinimumSaltLength, MaximumSaltLength + 1);

                // Create an array of salt bytes of random size
                var saltBytes = new byte[saltSize];
                // Every byte of the salt is non-zero apart from the bits overwritten below.
                rng.GetNonZeroBytes(saltBytes);

                // Merge the salt size into the first four salt bytes
                saltBytes[0] = (byte)((saltBytes[0] & 0xFC) | (saltSize & 0x03));
                // Each of the first four bytes keeps two bits of the size in its own bit
                // positions: bits 0-1, 2-3, 4-5 and 6-7. For a size of 200 (0xC8), byte 0 stores
                // 0, byte 1 stores 0x08, byte 2 stores 0 and byte 3 stores 0xC0. RemoveSalt ORs
                // these four values back together to recover 200.
                saltBytes[1] = (byte)((saltBytes[1] & 0xF3) | (saltSize & 0x0C));
                saltBytes[2] = (byte)((saltBytes[2] & 0xCF) | (saltSize & 0x30));
                saltBytes[3] = (byte)((saltBytes[3] & 0x3F) | (saltSize & 0xC0));

                // Send back the randomly sized, completely random, salt
                return saltBytes;
            }
        }

        /// <summary>
        /// Merges the specified salt with the specified cleartext bytes.
        /// </summary>
        /// <param name="input">
        ///     The data to add salt to.
        /// </param>
        /// <returns>
        ///     The specified <paramref name="input"/> data with salt added.
        /// </returns>
        private static byte[] AddSalt(byte[] input) {
            // The salt goes in front of the message, so its size bits always sit in the first four
            // bytes of the salted buffer.
            return
                GenerateSalt()
                .Concat(input)
                .ToArray();
        }

        /// <summary>
        /// Removes the salt from the specified, decrypted, bytes.
        /// </summary>
        /// <param name="decryptedBytes">
        ///     The bytes to remove the salt from.
        /// </param>
        /// <returns>
        ///     The <paramref name="decryptedBytes"/> with the salt removed.
        /// </returns>
        private static byte[] RemoveSalt(byte[] decryptedBytes) {
            // This rebuilds the size written by GenerateSalt from two bits in each of the first
            // four bytes. It needs at least four bytes, or indexing throws.
            var saltSize = (decryptedBytes[0] & 0x03) | (decryptedBytes[1] & 0x0C) | (decryptedBytes[2] & 0x30) | (decryptedBytes[3] & 0xC0);
            // The effect is to keep the last Length - saltSize bytes, which drops the leading
            // salt. For 210 bytes with a 200-byte salt, the final 10 bytes remain.
            return decryptedBytes
                .Reverse() // Need to read from the end to get rid of salt
                .Take(decryptedBytes.Length - saltSize)
                .Reverse() // Put back in correct order
                .ToArray();
        }

        /// <summary>
        /// Gets the legal key sizes for an encryption algorithm.
        /// </summary>
        /// <typeparam name="T">
        /// The <see cref="SymmetricAlgorithm"/> to use to check for valid key sizes for.
        /// </typeparam>
        /// <returns>
        ///     An <see cref="IEnumerable{T}"/> of the valid key sizes for the specified 
        ///     algorithm.
        /// </returns>
        public static IEnumerable<KeySizes> GetValidKeySizes<T>() 
            where T : SymmetricAlgorithm, new() {

            // The returned array comes from the algorithm instance, and that instance is disposed
            // before the caller reads it.
            using (var algorithm = new T()) {
                return algorithm.LegalKeySizes;
            }
        }

        /// <summary>
        /// Gets a value indicating if the specified key is valid for the specified 
        /// encryption algorithm. 
        /// </summary>
        /// <typeparam name="T">
        /// The <see cref="SymmetricAlgorithm"/> to use to check if the key is valid.
        /// </typeparam>
        /// <param name="key">
        ///     The encryption key.
        /// </param>
        /// <returns>
        ///     <see langword="true"/> if <paramref name="key"/> is valid for algorithm
        ///     <typeparamref name="T"/>; otherwise <see langword="false"/>.
        /// </returns>
        public static bool IsValidKey<T>(byte[] key) 
            where T : SymmetricAlgorithm, new() {
   
            if (key == null) {
                throw new ArgumentException(EncryptionHelperMessages.KeyIsNull, "key");
            }

            using (var algorithm = new T()) {
                // ValidKeySize expects bits, so a 32-byte key is checked as 256.
                return algorithm.ValidKeySize(key.Length * 8);
            }
        }

        /// <summary>
        /// Encrypt the specified data using the specified encryption algorithm.
        /// </summary>
        /// <typeparam name="T">
        /// The <see cref="SymmetricAlgorithm"/> to use for encryption.
        /// </typeparam>
        /// <param name="text">
        ///     The data to be encrypted.
        /// </param>
        /// <param name="key">
        ///     The encryption key.
        /// </param>
        /// <returns>
        ///     The encrypted <paramref name="text"/>.
        /// </returns>
        [Obsolete("Use non-generic Encrypt method.", true)]
        public static string Encrypt<T>(string text, byte[] key) 
            where T : SymmetricAlgorithm, new() {

            if (key == null) {
                throw new ArgumentException(EncryptionHelperMessages.KeyIsNull, "key");
            }

            // IsValidKey repeats the null check, so the key is validated before any lock is taken.
            if (!IsValidKey<T>(key)) {
                throw new ArgumentException(EncryptionHelperMessages.KeyIsNotValid, "key");
            }

            // Allow an empty string to be encrypted
            if (string.IsNullOrEmpty(text)) {
                // Null is treated as empty so that encryption still runs and yields a salted
                // ciphertext.
                text = string.Empty;
            }

            // All generic encrypt and decrypt calls are serialised on one shared lock.
            lock (ThreadLock) {
                // Create our encryption algorithm
                using (var algorithm = new T()) {
                    algorithm.Key = key; // Set the algorithm's key
    
                    // A fresh IV is created on every call, so encrypting the same input twice
                    // gives different output.
                    algorithm.GenerateIV(); // Generate a new IV for this algorithm
    
                    // Add salt to the soon-to-be encrypted data
                    var messageBytes = AddSalt(Encoding.UTF8.GetBytes(text));

                    // Write the IV and salted data to our memory stream
                    var memoryStream = new System.IO.MemoryStream();
                    try {
                        // The IV is written in clear ahead of the ciphertext, and Decrypt<T> reads
                        // it back from the first 16 bytes.
                        memoryStream.Write(algorithm.IV, 0, algorithm.IV.Length);
                    }
                    catch {
                        // The memory stream is only owned by the CryptoStream once that stream is
                        // built, so a failure before then disposes it here.
                        memoryStream.Dispose();
                        throw;
                    }

                    // Encrypt the data
                    using (var cryptoStream = new CryptoStream(
                            memoryStream,
                            algorithm.CreateEncryptor(),
                            CryptoStreamMode.Write)) {

                        cryptoStream.Write(messageBytes, 0, messageBytes.Length);
                        // FlushFinalBlock writes the padded last block. Without it, memoryStream
                        // would lack the tail of the ciphertext.
                        cryptoStream.FlushFinalBlock();

                        // Return resulting memory stream, which contains the IV and the salted, encrypted data as a Base64 encoded string
                        return Convert.ToBase64String(memoryStream.ToArray());
                    }
                }
            }
        }

        /// <summary>
        /// Encrypts the specified text using the Windows Data Protection API (DPAPI).
        /// </summary>
        /// <param name="text">
        ///     The text to encrypt.
        /// </param>
        /// <param name="key">
        ///     The seed key.
        /// </param>
        /// <returns>
        ///     The encrypted string.
        /// </returns>
        public static string Encrypt(string text, byte[] key) {
            // Null is encrypted as an empty string, yet Decrypt rejects empty input, so the
            // ciphertext is what round-trips, not the original null.
            if (string.IsNullOrEmpty(text)) {
                text = string.Empty;
            }

            // With LocalMachine scope, the result can only be unprotected on the same machine,
            // using the same optional entropy passed as key.
            return Convert.ToBase64String(ProtectedData.Protect(
                AddSalt(Encoding.UTF8.GetBytes(text)), 
                key, 
                DataProtectionScope.LocalMachine
            ));
        }

        /// <summary>
        /// Decrypts the specified text using the Windows Data Protection API (DPAPI).
        /// </summary>
        /// <param name="text">
        ///     The text to decrypt.
        /// </param>
        /// <param name="key">
        ///     The seed key used to encrypt <paramref name="text"/>.
        /// </param>
        /// <returns>
        ///     The decrypted text.
        /// </returns>
        /// <exception cref="ArgumentException">
        ///     <paramref name="text"/> is <see langword="null"/> or empty.
        /// </exception>
        /// <exception cref="CryptographicException">
        ///     <paramref name="key"/> is invalid, or <paramref name="text"/> is not valid.
        /// </exception>
        public static string Decrypt(string text, byte[] key) {
            if (string.IsNullOrEmpty(text)) {
                throw new ArgumentException(EncryptionHelperMessages.EncryptedTextIsNullOrEmpty, "text");
            }

            // A wrong key or a different machine makes Unprotect throw CryptographicException.
            // Text that is not Base64 throws FormatException before that.
            var decryptedBytes = ProtectedData.Unprotect(
                Convert.FromBase64String(text),
                key,
                DataProtectionScope.LocalMachine
            );

            // The salt is removed only after unprotecting, because the size bits are inside the
            // protected payload.
            return Encoding.UTF8.GetString(RemoveSalt(decryptedBytes));
        }

        /// <summary>
        /// Try to decrypt <paramref name="text"/>.
        /// </summary>
        /// <param name="text">
        ///     The text to decrypt.
        /// </param>
        /// <param name="key">
        ///     The seed key originally used to encrypt the text.
        /// </param>
        /// <param name="decryptedText">
        ///     The decrypted text. When the method returns, contains <see langword="null"/>
        ///     if the specified <paramref name="text"/> could not be decrypted.
        /// </param>
        /// <returns>
        ///     <see langword="true"/> if the specified text was successfully decrypted, or
        ///     <see langword="false"/> if the text could not be decrypted using the specified
        ///     <paramref name="key"/>.
        /// </returns>
        public static bool TryDecrypt(
            string text,
            byte[] key,
            out string decryptedText) {

            // Every exception is swallowed here, including argument and format errors, and each
            // one is reported as false.
            try {
                decryptedText = Decrypt(text, key);
                return true;
            }
            catch {
                decryptedText = null;
                return false;
            }
        }

        /// <summary>
        /// Decrypted an encrypted string.
        /// </summary>
        /// <typeparam name="T">
        /// The <see cref="SymmetricAlgorithm"/> to decrypt the string with.
        /// </typeparam>
        /// <param name="text">
        ///     The string to decrypt.
        /// </param>
        /// <param name="key">
        ///     The key to use for decryption.
        /// </param>
        /// <returns>
        ///     The decrypted string.
        /// </returns>
        /// <exception cref="CryptographicException">
        ///     <paramref name="key"/> is invalid.
        /// </exception>
        /// <exception cref="ArgumentException">
        ///     <paramref name="text"/> contains information that implied it was not encrypted,
        ///     or <paramref name="text"/> is <see langword="null"/> or empty.
        /// </exception>
        [Obsolete(
            "Decrypt any data encrypted with this method and re-encrypt it using the " +
            "non-generic implementation."
        )]
        public static string Decrypt<T>(string text, byte[] key)
            where T : SymmetricAlgorithm, new() {

            if (string.IsNullOrEmpty(text)) {
                throw new ArgumentException(EncryptionHelperMessages.EncryptedTextIsNullOrEmpty, "text");
            }

            if (key == null) {
                throw new ArgumentException(EncryptionHelperMessages.KeyIsNull, "key");
            }

            if (!IsValidKey<T>(key)) {
                throw new ArgumentException(EncryptionHelperMessages.KeyIsNotValid, "key");
            }

            lock (ThreadLock) {
                var cipherText = Convert.FromBase64String(text);

                // The ciphertext must hold at least 80 bytes: a 16-byte IV plus a salt of at least
                // 64 bytes.
                if (cipherText.Length < 80) {
                    throw new ArgumentException(EncryptionHelperMessages.InvalidDecryptionRequest, "text");
                }

                // The split assumes a 16-byte IV, which holds only for algorithms with a 128-bit
                // block.
                var iv = cipherText.Take(16).ToArray(); // Initialization vector is the first 16 bytes (aka block size multiplied by 8 bits) of data in the encrypted string
                var encryptedData = cipherText.Skip(16).ToArray(); // Encrypted data is everything after the first 16 bytes

                // Create our encryption algorithm instance
                using (var algorithm = new T()) {
                    algorithm.Key = key;
                    // The IV comes from the ciphertext itself, mirroring the layout that
                    // Encrypt<T> writes.
                    algorithm.IV = iv;
                    
                    using (var memoryStream = new System.IO.MemoryStream()) {
                        using (var cryptoStream = new CryptoStream(memoryStream, algorithm.CreateDecryptor(), CryptoStreamMode.Write)) {
                            // Write our encrypted data to the crypto stream
                            cryptoStream.Write(encryptedData, 0, encryptedData.Length);
                            // A wrong key or a corrupted tail usually fails here on padding, with
                            // CryptographicException.
                            cryptoStream.FlushFinalBlock();

                            // Convert our decrypted data into a usable format and return it
                            return Encoding.UTF8.GetString(RemoveSalt(memoryStream.ToArray()));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Try to decrypt <paramref name="text"/>.
        /// </summary>
        /// <typeparam name="T">
        /// The <see cref="SymmetricAlgorithm"/> to use to decrypt the string.
        /// </typeparam>
        /// <param name="text">
        ///     The text to decrypt.
        /// </param>
        /// <param name="key">
        ///     The key originally used to encrypt the text.
        /// </param>
        /// <param name="decryptedText">
        ///     The decrypted text. When the method returns, contains <see langword="null"/>
        ///     if the specified <paramref name="text"/> could not be decrypted.
        /// </param>
        /// <returns>
        ///     <see langword="true"/> if the specified text was successfully decrypted, or
        ///     <see langword="false"/> if the text could not be decrypted using the specified
        ///     <paramref name="key"/>.
        /// </returns>
        [Obsolete(
            "Decrypt any data encrypted with this method and re-encrypt it using the " +
            "non-generic implementation."
        )]
        public static bool TryDecrypt<T>(
            string text,
            byte[] key,
            out string decryptedText)
            where T : SymmetricAlgorithm, new() {

            // Every exception becomes false, including the ArgumentException for a bad or null
            // key.
            try {
                decryptedText = Decrypt<T>(text, key);
                return true;
            }
            catch {
                decryptedText = null;
                return false;
            }
        }
    }
}
