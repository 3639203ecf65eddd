/*
 * Stores the settings scopes for the current async flow in a static AsyncLocal, so every instance
 * reads the scopes of the calling request or task. Assigning a value stores it in a new holder.
 * Assigning null empties the existing holder in place.
 */
using System.Threading;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.AppSettings
{
    public class ServerSettingsScopesAccessor : ISettingsScopesAccessor
    {
        private class ScopesHolder
        {
            public SettingsScope[] Scopes;
        }
        private static readonly AsyncLocal<ScopesHolder> _currentScopes = new AsyncLocal<ScopesHolder>();

        public SettingsScope[] Scopes
        {
            get => _currentScopes.Value?.Scopes;
            set {
                var scopesHolder = _currentScopes.Value;
                if (scopesHolder != null)
                {
                    // Emptying the shared holder, rather than only replacing it, lets any async
                    // flow that inherited this holder see null too.
                    scopesHolder.Scopes = null;
                }
                // With a null value the emptied holder stays in place, so the getter returns null.
                if (value != null)
                {
                    _currentScopes.Value = new ScopesHolder { Scopes = value };
                }
            }
        }
    }
}
