using System;

namespace Oblatix.ManicTime.Server.Services
{
  /// <summary>
  /// Marks a class that the start registers as the given service, one instance for the whole
  /// program, shared by all requests.
  /// </summary>
  [AttributeUsage(AttributeTargets.Class)]
  public class ServiceAttribute : Attribute
  {
    public ServiceAttribute(Type serviceType)
    {
      ServiceType = serviceType;
    }

    public Type ServiceType { get; }
  }
}
