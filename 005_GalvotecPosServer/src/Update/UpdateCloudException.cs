/*
 * Exception carrying a string code and an optional numeric status alongside its message, both
 * exposed read-only.
 */
using System;
namespace Galvotec.Pos.Server.Update;
public sealed class UpdateCloudException : Exception
{
  private readonly string _code;
  private readonly int? _status;
  /// <summary>
  /// Status stays null when the caller omits it.
  /// </summary>
  public UpdateCloudException(string code, string message, int? status = null) : base(message)
  {
    _code = code;
    _status = status;
  }
  public string Code
  {
    get
    {
      return _code;
    }
  }
  public int? Status
  {
    get
    {
      return _status;
    }
  }
}
