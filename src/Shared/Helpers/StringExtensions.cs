/*
 * Splits on "\r\n", "\n" and "\r"; "\r\n" comes first in the list, so it counts as one break and
 * not two.
 */
using System;

namespace Oblatix.ManicTime.Shared.Helpers
{
  public static class StringExtensions
  {
    private static readonly string[] _lineBreaks = { "\r\n", "\n", "\r" };

    public static string[] SplitIntoLines(this string text, StringSplitOptions options)
    {
      return text.Split(_lineBreaks, options);
    }
  }
}
