using System;

namespace FexViewer;

public sealed class FexCoreException : Exception {
  /// <summary>
  /// Every constructor without an errorCode parameter sets -1, so -1 also covers failures reported
  /// without a code.
  /// </summary>
  public int ErrorCode { get; }

  public FexCoreException() {
    ErrorCode = -1;
  }

  public FexCoreException(string message) : base(message) {
    ErrorCode = -1;
  }

  public FexCoreException(string message, int errorCode) : base(message) {
    ErrorCode = errorCode;
  }

  public FexCoreException(string message, Exception innerException) : base(message, innerException) {
    ErrorCode = -1;
  }

  public FexCoreException(string message, int errorCode, Exception innerException) : base(message, innerException) {
    ErrorCode = errorCode;
  }
}
