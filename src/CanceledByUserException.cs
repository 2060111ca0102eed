using System;

namespace LANNOLOR.MHydro.CatchmentDelineation.Data
{
  /// <summary>
  /// This exception is thrown if a process is canceled by the user.
  /// </summary>
  public class CanceledByUserException : Exception
  {
    /// <summary>
    /// Lets callers tell a user cancel apart from a processing failure.
    /// </summary>
    public CanceledByUserException(string message) : base(message) { }
  }
}
