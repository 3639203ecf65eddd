namespace Oblatix.ManicTime.Shared.AppSettings
{
  /// <summary>
  /// Settings are kept per scope: the global scope, or a user's scope ("User", user id).
  /// </summary>
  public record SettingsScope(string Type, string Id)
  {
    public static SettingsScope Global { get; } = new("Global", "");

    public static SettingsScope[] GlobalScopes => new[] { Global };
  }

  /// <summary>
  /// The settings scopes of the current request, from the most general to the most specific.
  /// </summary>
  public interface ISettingsScopesAccessor
  {
    SettingsScope[] Scopes { get; }
  }

  /// <summary>
  /// One scope's settings as one JSON document.
  /// </summary>
  public class AppSetting
  {
    public string ScopeType { get; set; }
    public string ScopeId { get; set; }
    public string Json { get; set; }
  }
}
