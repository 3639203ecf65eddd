/*
 * Returns a reference argument unchanged, or throws ArgumentNullException carrying the given name
 * when it is null.
 */
using System;

namespace Oblatix.ManicTime.Core.Tools
{
  public static class Ensure
  {
    public static T NotNull<T>(T value, string name) where T : class
    {
      return value ?? throw new ArgumentNullException(name);
    }
  }
}
