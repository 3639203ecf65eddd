/*
 * Exception with the fixed message "User not found." and no inner exception.
 */
using System;

namespace Oblatix.ManicTime.Shared.Users
{
  public class UserNotFoundException : Exception
  {
    public UserNotFoundException() : base("User not found.")
    {
    }
  }
}
