using System.Buffers.Text;
using System.Text;

namespace Oblatix.ManicTime.Shared.Cryptography
{
  /// <summary>
  /// Lock, reset and cookie secrets travel as URL-safe Base64 of their UTF-8 text.
  /// </summary>
  public static class Encryption
  {
    public static string EncodeLockSecret(string secret)
    {
      return Base64Url.EncodeToString(Encoding.UTF8.GetBytes(secret));
    }

    public static string DecodeLockSecret(string encodedSecret)
    {
      return Encoding.UTF8.GetString(Base64Url.DecodeFromChars(encodedSecret));
    }
  }
}
