/*
 * Result of a client validation, written to JSON by name, such as "Locked", rather than by number.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Oblatix.ManicTime.Server.Handlers.WebSite
{
  [JsonConverter(typeof(StringEnumConverter))]
  public enum ClientValidStatus
  {
    Success,
    Invalid,
    Locked
  }
}
