/*
 * Represents a Windows account as a user source, keyed by its security identifier and carrying the
 * account name. The display name is fetched only on request, through an optional lookup function
 * and within a timeout, so building a user needs no directory query.
 */
using System;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users
{
  [SupportedOSPlatform("windows")]
  public class WindowsUser : IUserSource
  {
    /// <summary>
    /// Takes the SID and a token and returns a display name or null. When it is absent, details are
    /// always built without a name.
    /// </summary>
    private readonly Func<string, CancellationToken, Task<string?>>? _getDisplayNameBySidAsync;

    public string UserType => "Windows";

    public string UserKey { get; }

    public string Username { get; }

    public WindowsUser(string securityId, string username, Func<string, CancellationToken, Task<string?>>? getDisplayNameBySidAsync = null)
    {
      UserKey = securityId;
      Username = username;
      _getDisplayNameBySidAsync = getDisplayNameBySidAsync;
    }

    /// <summary>
    /// Rejects a null identity and one without a user SID, which is the anonymous case. UserKey
    /// becomes the SID string and Username the identity's name.
    /// </summary>
    public static WindowsUser Create(
      System.Security.Principal.WindowsIdentity windowsIdentity, 
      Func<string, CancellationToken, Task<string?>>? getDisplayNameBySidAsync = null)
    {
      if (windowsIdentity == null)
      {
        throw new ArgumentNullException(nameof(windowsIdentity));
      }

      if (windowsIdentity.User == null)
      {
        throw new ArgumentException("Cannot create anonymous windows user.", nameof(windowsIdentity));
      }

      return new WindowsUser(windowsIdentity.User.ToString(), windowsIdentity.Name, getDisplayNameBySidAsync);
    }

    public async Task<UserDetails> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
      string? displayName = null;
      try
      {
        // WaitAsync stops waiting when the timeout runs out but does not stop the lookup itself,
        // and a cancelled token still throws out of this method.
        displayName = 
          _getDisplayNameBySidAsync != null
            ? await _getDisplayNameBySidAsync(UserKey, cancellationToken).WaitAsync(timeout, cancellationToken)
            : null;
      }
      catch (TimeoutException)
      {
        // A lookup that outlasts the timeout gives no name; the cancellation token still ends it.
      }
    
      return new UserDetails(displayName);
    }
  }
}
