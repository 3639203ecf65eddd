/*
 * Typed getters and setters for named entries of the global settings: reads go through
 * AppSettingsReader.Get with a fixed key and writes through AppSettingsUpdater.Set. The deployment
 * file key is shared by two shapes, DeploymentFileDto and JsonDeploymentFile. Both method pairs
 * therefore read and write the same stored entry, and a write through one replaces what the other
 * reads.
 */
using Oblatix.ManicTime.Server.Handlers.WebSite.Setup;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Shared.AppSettings
{
  /// <summary>
  /// The typed sections of the global scope.
  /// </summary>
  public static class GlobalAppSettingsExtensions
  {
    private const string ClientSettingsKey = "clientSettings";
    private const string DeploymentFileKey = "deploymentFile";

    /// <summary>
    /// How users sign in; local accounts unless set otherwise.
    /// </summary>
    public static string AuthenticationType(this AppSettingsReader settings)
    {
      return settings.Get<string>("authenticationType") ?? ManicTimeIdentityProviders.ManicTime;
    }

    /// <summary>
    /// Nothing stored reads as empty, disabled client settings.
    /// </summary>
    public static ClientSettings GetClientSettings(this AppSettingsReader settings)
    {
      return settings.Get<ClientSettings>(ClientSettingsKey) ?? new ClientSettings("{}", false);
    }

    public static void SetClientSettings(this AppSettingsUpdater updater, ClientSettings clientSettings)
    {
      updater.Set(ClientSettingsKey, clientSettings);
    }

    public static DeploymentFileDto GetDeploymentContent(this AppSettingsReader settings)
    {
      // Gives whatever Get returns for the key, with no default filled in, unlike the client
      // settings.
      return settings.Get<DeploymentFileDto>(DeploymentFileKey);
    }

    public static void SetDeploymentContent(this AppSettingsUpdater updater, DeploymentFileDto content)
    {
      updater.Set(DeploymentFileKey, content);
    }

    public static JsonDeploymentFile GetDeploymentFile(this AppSettingsReader settings)
    {
      // Same stored entry as GetDeploymentContent, read as a JsonDeploymentFile.
      return settings.Get<JsonDeploymentFile>(DeploymentFileKey);
    }

    public static void SetDeploymentFile(this AppSettingsUpdater updater, JsonDeploymentFile file)
    {
      updater.Set(DeploymentFileKey, file);
    }
  }
}
