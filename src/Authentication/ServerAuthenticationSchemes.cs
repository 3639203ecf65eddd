namespace Oblatix.ManicTime.Server.Authentication
{
  public static class ServerAuthenticationSchemes
  {
    public const string Cookies = "Cookies";
    public const string Bearer = "Bearer";
    /// <summary>
    /// Takes the bearer scheme for requests that carry a bearer token, the cookie scheme otherwise.
    /// </summary>
    public const string Default = "CookiesOrBearer";
  }
}
