namespace EvveVex.ApplicationHost
{
    #region Enumerations

    /// <summary>
    /// Members take implicit values from their order (Execute is 0, Install is 1), and uint matches
    /// a 32-bit native field, so adding or reordering members changes the values passed.
    /// </summary>
    internal enum WinTrustDataUIContext : uint
    {
        Execute,
        Install
    }

    internal enum WinTrustDataUIChoice : uint
    {
        /// <summary>
        /// Numbering starts at 1, so None is 2, NoBad 3 and NoGood 4; there is no zero member.
        /// </summary>
        All = 1,
        None,
        NoBad,
        NoGood
    }

    internal enum WinTrustDataRevocationChecks : uint
    {
        None,
        WholeChain,
    }

    internal enum WinTrustDataChoice : uint
    {
        /// <summary>
        /// Starts at 1: File is 1 through Certificate at 5.
        /// </summary>
        File = 1,
        Catalog,
        Blob,
        Signer,
        Certificate
    }

    internal enum WinTrustDataStateAction : uint
    {
        Ignore,
        /// <summary>
        /// A Verify call keeps state that a later Close call releases.
        /// </summary>
        Verify,
        Close,
        AutoCache,
        AutoCacheFlush
    }

    /// <summary>
    /// uint holds HRESULTs with the high bit set, like 0x800B0100; a signed int result needs an
    /// unchecked cast to compare.
    /// </summary>
    public enum WinVerifyTrustResult : uint
    {
        SUCCESS = 0x00000000,
    TRUST_E_PROVIDER_UNKNOWN = 0x800B0001, // Unknown trust provider.
    TRUST_E_ACTION_UNKNOWN = 0x800B0002, // The trust provider does not support the specified action.
    TRUST_E_SUBJECT_FORM_UNKNOWN = 0x800B0003, // The trust provider does not support the form specified for the subject.
    TRUST_E_SUBJECT_NOT_TRUSTED = 0x800B0004, // The subject failed the specified verification action.
    TRUST_E_NOSIGNATURE = 0x800B0100, // No signature was present in the subject.
    TRUST_E_EXPLICIT_DISTRUST = 0x800B0111,
    TRUST_E_BAD_DIGEST = 0x80096010, // The digital signature of the object did not verify.
    CERT_E_EXPIRED = 0x800B0101, // A required certificate is not within its validity period when verifying against the current system clock or the timestamp in the signed file.
    CERT_E_REVOKED = 0x800B010C, // The certificate or signature has been revoked.
    CERT_E_UNTRUSTEDROOT = 0x800B0109, // A certification chain processed correctly, but one of the CA certificates is not trusted by the policy provider.
    }

    #endregion
}
