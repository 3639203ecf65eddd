using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace Oblatix.ManicTime.Shared.AppSettings
{
  /// <summary>
  /// The settings that the server hands to its clients: JSON text, and whether they are enabled.
  /// </summary>
  public class ClientSettings
  {
    public ClientSettings(string content, bool enabled)
    {
      Content = content;
      Enabled = enabled;
    }

    public string Content { get; }

    public bool Enabled { get; }

    public ClientSettingsContent DeserializeSettings()
    {
      return JsonConvert.DeserializeObject<ClientSettingsContent>(Content ?? "{}") ?? new ClientSettingsContent();
    }
  }

  public class ClientSettingsContent
  {
    public LicensingSettings Licensing { get; set; }
  }

  /// <summary>
  /// The licence: "trial", or the licence name and key on two lines.
  /// </summary>
  public class LicensingSettings
  {
    public string License { get; set; }
  }

  /// <summary>
  /// Client settings JSON whose top-level parts can be replaced one at a time.
  /// </summary>
  public class DynamicSettings
  {
    private static readonly JsonSerializer _serializer = JsonSerializer.Create(new JsonSerializerSettings { ContractResolver = new CamelCasePropertyNamesContractResolver() });
    private readonly JObject _settings;

    public DynamicSettings(string content)
    {
      _settings = string.IsNullOrEmpty(content) ? new JObject() : JObject.Parse(content);
    }

    public DynamicSettings Update(string key, object value)
    {
      var settings = new DynamicSettings(Serialize());
      settings._settings[key] = value == null ? JValue.CreateNull() : JToken.FromObject(value, _serializer);
      return settings;
    }

    public string Serialize()
    {
      return _settings.ToString(Formatting.None);
    }
  }
}
