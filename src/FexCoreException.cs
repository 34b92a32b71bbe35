using System;

namespace FexViewer;

public sealed class FexCoreException : Exception {
  /// <summary>
  /// Every constructor without an errorCode parameter sets RESULT_ERROR (-1), so it also covers
  /// failures reported without a code.
  /// </summary>
  public int ErrorCode { get; }

  public FexCoreException() {
    ErrorCode = NativeMethods.RESULT_ERROR;
  }

  public FexCoreException(string message) : base(message) {
    ErrorCode = NativeMethods.RESULT_ERROR;
  }

  public FexCoreException(string message, int errorCode) : base(message) {
    ErrorCode = errorCode;
  }

  public FexCoreException(string message, Exception innerException) : base(message, innerException) {
    ErrorCode = NativeMethods.RESULT_ERROR;
  }

  public FexCoreException(string message, int errorCode, Exception innerException) : base(message, innerException) {
    ErrorCode = errorCode;
  }
}
