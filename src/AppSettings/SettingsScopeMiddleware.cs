/*
 * Sets the settings scopes for the duration of each request and clears them in finally, so they do
 * not outlive the request even if it throws. Anonymous requests get the global scopes. A request
 * with a user gets the global scope plus a "User" scope keyed by that user's id.
 */
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Host;
using Oblatix.ManicTime.Shared.AppSettings;
using Microsoft.AspNetCore.Http;

namespace Oblatix.ManicTime.Server.AppSettings
{
    public class SettingsScopeMiddleware
    {
        private readonly RequestDelegate _next;
        
        public SettingsScopeMiddleware(RequestDelegate next)
        {
            _next = next;
        }
        
        public async Task Invoke(HttpContext context, RequestStore requestStore, ServerSettingsScopesAccessor scopeAccessor)
        {
            scopeAccessor.Scopes = requestStore.User == null ? SettingsScope.GlobalScopes : new[]{ SettingsScope.Global, new SettingsScope("User", requestStore.User.UserId.ToString()) };
            try
            {
                await _next(context);
            }
            finally
            {
                scopeAccessor.Scopes = null;
            }
        }
    }
}
