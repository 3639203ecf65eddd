using System;
using System.Security.Cryptography;
using System.Text;

namespace Oblatix.ManicTime.Server
{
  /// <summary>
  /// The one SHA-256 of the server: lower-case hex of the hash of the UTF-8 text.
  /// </summary>
  public static class CryptoSecureHash
  {
    public static string Hash(string text)
    {
      return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
    }

    public static string ComputeSHA256(this string text)
    {
      return Hash(text);
    }
  }
}
