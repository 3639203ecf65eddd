using System;
using System.DirectoryServices.AccountManagement;
using System.Runtime.Versioning;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Shared.Utilities
{
  /// <summary>
  /// The directory of the domain this machine belongs to; disposing it closes the connection.
  /// </summary>
  [SupportedOSPlatform("windows")]
  public sealed class SystemDirectory : IDisposable
  {
    private SystemDirectory(PrincipalContext context)
    {
      Context = context;
    }

    public PrincipalContext Context { get; }

    public static Task<SystemDirectory> GetDirectoriesAsync()
    {
      return Task.Run(() => new SystemDirectory(new PrincipalContext(ContextType.Domain)));
    }

    public void Dispose()
    {
      Context.Dispose();
    }
  }
}
