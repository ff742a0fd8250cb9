namespace DorviTia.Models;

/// <summary>
/// The outcome of one mapping attempt; WindowsErrorCode holds the Win32 code when Windows refused.
/// </summary>
public sealed record ConnectionOperationResult(bool Success, string Message, int? WindowsErrorCode = null);
