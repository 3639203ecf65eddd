/*
 * Resolves Windows accounts by name or SID into WindowsUser objects and gives each one a
 * display-name lookup that queries the local machine and then the domain. Find qualifies bare
 * names, translates them to a SID and hands the SID to FindByIdentityReference, which maps it back
 * to the account name. FindUser builds on Find to skip accounts already gathered in a bag shared
 * across calls. Names or SIDs that don't map to an account give null rather than an exception.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.DirectoryServices.AccountManagement;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Windows;
namespace Oblatix.ManicTime.Server.Users
{
  [SupportedOSPlatform("windows")]
  public class WindowsUserFinder : IWindowsUserFinder
  {
    public WindowsUser Find(string username)
    {
      // A name with a backslash or @ is taken as already qualified. A bare "user" becomes the
      // machine's NetBIOS domain, a backslash and "user".
      var fullUsername = username.Contains('\\') || username.Contains('@')
        ? username
        : SharedWindowsHelper.GetMachineNetBiosDomain() + "\\" + username;
      var account = new NTAccount(fullUsername);
      // Translate throws IdentityNotMappedException, a SystemException, for an unknown name, and
      // any SystemException here gives null.
      try
      {
        var securityIdentifier = account.Translate(typeof (SecurityIdentifier));
        return FindByIdentityReference(securityIdentifier);
      }
      catch (SystemException)
      {
        return null;
      }
    }

    /// <summary>
    /// The NetBIOS domain of the account that Find resolves for the name, or null. An account
    /// already in the bag gives null; each account returned is added to the bag.
    /// </summary>
    public string? FindUser(string username, ConcurrentBag<string> samAccountNames)
    {
      var windowsUser = Find(username);
      if (windowsUser == null || samAccountNames.Contains(windowsUser.Username, StringComparer.OrdinalIgnoreCase))
        return null;
      samAccountNames.Add(windowsUser.Username);
      var separator = windowsUser.Username.IndexOf('\\');
      return separator > 0 ? windowsUser.Username.Substring(0, separator) : null;
    }

    public WindowsUser FindBySecurityId(string securityIdentifier)
    {
      // A malformed SID string makes the SecurityIdentifier constructor throw. Only a well-formed
      // SID that maps to no account gives null.
      return FindByIdentityReference(new SecurityIdentifier(securityIdentifier));
    }

    public Task<string?> GetDisplayNameAsync(string securityIdentifier, CancellationToken cancellationToken)
    {
      // Runs the blocking directory queries on a task-pool thread. The token is passed so that a
      // task cancelled before it starts never runs.
      return Task.Factory.StartNew(delegate (object state)
      {
        try
        {
          var contextTypeArray = new ContextType[2]
          {
            ContextType.Machine,
            ContextType.Domain
          };
          // The machine context is tried before the domain, so a local account's name wins.
          // Cancellation is checked around each query because the queries themselves take no
          // token.
          foreach (var contextType in contextTypeArray)
          {
            cancellationToken.ThrowIfCancellationRequested();
            var displayName = GetDisplayName(securityIdentifier, contextType);
            cancellationToken.ThrowIfCancellationRequested();
            if (displayName != null)
            {
              return displayName;
            }
          }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
          // Cancellation propagates as a cancelled task, while any other error is logged and turns
          // into a null name.
          ApplicationLog.WriteError(ex);
        }
        return null;
      }, cancellationToken);
    }

    /// <summary>
    /// Null means either not found in this context or a failed query, which is logged. In both
    /// cases the caller moves on to the next context.
    /// </summary>
    private string? GetDisplayName(string securityIdentifier, ContextType contextType)
    {
      try
      {
        using (var principalContext = new PrincipalContext(contextType))
        {
          using var userPrincipal = UserPrincipal.FindByIdentity(principalContext, securityIdentifier);
          if (userPrincipal != null) return userPrincipal.DisplayName;
        }
      }
      catch (Exception ex)
      {
        ApplicationLog.WriteError(ex);
      }
      return null;
    }

    private WindowsUser FindByIdentityReference(IdentityReference identityReference)
    {
      try
      {
        var account = identityReference.Translate(typeof (NTAccount));

        // The SID string becomes UserKey and the translated name becomes Username, so a user found
        // by a bare name ends up with the DOMAIN\name form.
        return new WindowsUser(identityReference.ToString(), account.Value, GetDisplayNameAsync);
      }
      catch (IdentityNotMappedException)
      {
        return null;
      }
    }
  }
}
