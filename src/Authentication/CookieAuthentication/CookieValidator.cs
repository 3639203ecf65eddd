/*
 * Callbacks for cookie authentication. ValidateAsync checks each cookie principal against the
 * cached user and, on any mismatch, rejects the principal and signs the cookie out. A cookie is
 * valid only with a name-identifier claim and a hash claim, where the hash's SHA-256 equals the
 * user's stored cookie secret. The user must also have no lock secret. The redirect callbacks swap
 * the login redirect for a 401 on script and API requests, and the access-denied redirect for a
 * plain 403.
 */
using System;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Handlers.Api;
using Oblatix.ManicTime.Shared.Users.Caching;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;

namespace Oblatix.ManicTime.Server.Authentication.CookieAuthentication
{
    public class CookieValidator
    {
        private readonly UserCache _userCache;
        public CookieValidator(UserCache userCache)
        {
            _userCache = userCache;
        }
        
        public async Task ValidateAsync(CookieValidatePrincipalContext context)
        {
            var identity = context.Principal;
            var userIdentifier = identity.FindFirst(a => a.Type == "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier");
            if (userIdentifier == null)
            {
                await SignOutAsync(context);
                return;
            }
            var hash = identity.FindFirst(a => a.Type == "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/hash");
            if (hash == null)
            {
                await SignOutAsync(context);
                return;
            }
            // The claim holds a value whose SHA-256 is compared with the stored CookieSecret, so
            // changing that secret invalidates cookies already issued.
            var sha256 = hash.Value.ComputeSHA256();
                
            var user = _userCache.GetByUserKey(userIdentifier.Value);
            // An unknown user key, a changed cookie secret or a set lock secret each end the
            // session.
            if (user == null || user.CookieSecret != sha256 || user.LockSecret != null)
            {
                await SignOutAsync(context);
                return;
            }
        }

        private async Task SignOutAsync(CookieValidatePrincipalContext context)
        {
            // Rejecting makes the current request unauthenticated. Signing out removes the cookie
            // so later requests stop presenting it.
            context.RejectPrincipal();
            await context.HttpContext.SignOutAsync(ServerAuthenticationSchemes.Cookies);
        }

        public async Task RedirectToLoginAsync(RedirectContext<CookieAuthenticationOptions> context)
        {
            if (ApiHelper.IsJavascriptRequest(context.Request))
            {
                context.Response.StatusCode = 401;
                var uri = new System.Uri(context.RedirectUri);
                context.Response.Headers.Add("Location", context.RedirectUri.Replace(uri.Query, ""));
            }
            else if (ApiHelper.IsApiRequest(context.Request))
            {
                // API callers get a bare 401 with no Location header.
                context.Response.StatusCode = 401;
            }
            else
            {
                context.Response.Redirect(context.RedirectUri);
            }

            await Task.FromResult(0);
        }
        
        public async Task RedirectToAccessDeniedAsync(RedirectContext<CookieAuthenticationOptions> context)
        {
            // A 403 replaces the redirect to an access-denied page for every request type.
            context.Response.StatusCode = 403;
            await Task.FromResult(0);
        }
    }
}
