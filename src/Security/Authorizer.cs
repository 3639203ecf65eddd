/*
 * Reads the current user from RequestStore and that user's roles from ServerRoleDatabase on every
 * call. AssertAuthorizationAsync turns a refusal into UnauthorizedAccessException, which the
 * host's middleware turns into a forbid response.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Host;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.Services;

namespace Oblatix.ManicTime.Server.Security
{
  /// <summary>
  /// The signed-in user may do an operation when one of the user's server roles grants it.
  /// </summary>
  [Service(typeof(IAuthorizer))]
  public class Authorizer : IAuthorizer
  {
    private readonly RequestStore _requestStore;
    private readonly ServerRoleDatabase _serverRoleDatabase;

    public Authorizer(RequestStore requestStore, ServerRoleDatabase serverRoleDatabase)
    {
      _requestStore = requestStore;
      _serverRoleDatabase = serverRoleDatabase;
    }

    public async Task<bool> IsAuthorizedAsync(Operation operation, CancellationToken cancellationToken = default)
    {
      var user = _requestStore.User;
      // No signed-in user gives false without a database read; otherwise every call runs one
      // uncached query, so a newly added role counts at once.
      return user != null && (await _serverRoleDatabase.GetServerRolesAsync(user.UserId, cancellationToken)).Any(r => r.Operation == operation);
    }

    public async Task AssertAuthorizationAsync(Operation operation, CancellationToken cancellationToken = default)
    {
      if (!await IsAuthorizedAsync(operation, cancellationToken))
        throw new UnauthorizedAccessException($"{operation} is not allowed.");
    }
  }
}
