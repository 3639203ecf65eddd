/*
 * Returns CryptoSecureHash.Hash of the text unchanged.
 */
namespace Oblatix.ManicTime.Core.Security
{
  public static class HashHelper
  {
    public static string ComputeHash(string text)
    {
      return Server.CryptoSecureHash.Hash(text);
    }
  }
}
