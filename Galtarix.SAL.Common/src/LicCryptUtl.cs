namespace Galtarix.SAL.Common
{
  /// <summary>
  /// Signature checks of activation codes.
  /// </summary>
  public static class LicCryptUtl
  {
    /// <summary>
    /// A code is signed with its maker's key. The key that would check the signature is not in
    /// this repository and none is made here, so no signature can be checked and none is accepted.
    /// </summary>
    public static bool VerifySignature(string signedText, string signature, string randomNumber)
    {
      return false;
    }
  }
}
