using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Security
{
  public interface IAuthorizer
  {
    Task<bool> IsAuthorizedAsync(Operation operation, CancellationToken cancellationToken = default);

    /// <summary>
    /// Throws UnauthorizedAccessException when the signed-in user may not do the operation.
    /// </summary>
    Task AssertAuthorizationAsync(Operation operation, CancellationToken cancellationToken = default);
  }
}
