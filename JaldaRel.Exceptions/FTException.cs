using System;

namespace JaldaRel.Exceptions
{
  /// <summary>
  /// Exception of the JaldaRel libraries, optionally with an error code.
  /// </summary>
  [Serializable]
  public class FTException : Exception
  {
    public FTException(string message) : base(message)
    {
    }

    public FTException(string message, Exception innerException) : base(message, innerException)
    {
    }

    public FTException(string code, string message) : base(code + ": " + message)
    {
    }
  }
}
