/*
 * Registers the scopes accessor as one shared instance under both its interface and its concrete
 * type, which the middleware injects.
 */
using Autofac;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.AppSettings
{
    public class SettingsScopeModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<ServerSettingsScopesAccessor>()
                .As<ISettingsScopesAccessor>()
                .AsSelf()
                .SingleInstance();
        }
    }
}
