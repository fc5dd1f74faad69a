// Stand-in for the IPSK licence key library (Validate): only the members this program calls.
// It refuses every key: no key is ever made or accepted.
using System;

namespace IPSK {

  /// <summary>
  /// Checks a licence key against this machine. Every key is refused.
  /// </summary>
  public class Validate {

    /// <summary>
    /// The licence key to check.
    /// </summary>
    public string Key { get; set; }

    /// <summary>
    /// The secret phrase the key was made with.
    /// </summary>
    public string secretPhase { get; set; }

    /// <summary>
    /// Whether the key is valid: never.
    /// </summary>
    public bool IsValid => false;

    /// <summary>
    /// Whether the key was made for this machine: never.
    /// </summary>
    public bool IsOnRightMachine => false;

    /// <summary>
    /// Whether the key has expired: always.
    /// </summary>
    public bool IsExpired => true;

    /// <summary>
    /// The expiry date of the key (a fixed date in the past, UTC).
    /// </summary>
    public DateTime ExpireDate => new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// This machine's code: a stable number computed from the machine name.
    /// </summary>
    public int MachineCode {
      get {
        var code = 17;
        foreach (var c in Environment.MachineName.ToUpperInvariant()) {
          code = unchecked(code * 31 + c);
        }
        return code & 0x7FFFFFFF;
      }
    }

    /// <summary>
    /// The machine code carried by the key: none, as no key is accepted.
    /// </summary>
    public int DecodedMachineCode => 0;

    /// <summary>
    /// The number of assets the key allows.
    /// </summary>
    public int MaxAssets => 0;
  }
}
