/*
 * Reads the name of the domain or workgroup this Windows machine has joined by calling
 * NetGetJoinInformation in netapi32, then frees the buffer that call allocates.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Oblatix.ManicTime.Shared.Windows
{
  [SupportedOSPlatform("windows")]
  public static class SharedWindowsHelper
  {
    /// <summary>
    /// The NetBIOS name of the domain (or workgroup) that this machine has joined.
    /// </summary>
    public static string GetMachineNetBiosDomain()
    {
      // A null server name asks about the local machine.
      var error = NetGetJoinInformation(null, out var buffer, out _);
      // A nonzero return is a Win32 error code, thrown as Win32Exception before any buffer is
      // read.
      if (error != 0)
        throw new Win32Exception(error);
      try
      {
        return Marshal.PtrToStringUni(buffer);
      }
      finally
      {
        // The buffer is freed with NetApiBufferFree even if reading the string throws.
        NetApiBufferFree(buffer);
      }
    }

    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int NetGetJoinInformation(string? server, out IntPtr nameBuffer, out int joinStatus);

    [DllImport("netapi32.dll")]
    private static extern int NetApiBufferFree(IntPtr buffer);
  }
}
