/*
 * Holds one sandboxed run's outcome: success, reason code, and optional output bytes and failure
 * details.
 */
using Microsoft.Win32.SafeHandles;
using System.Security.Cryptography;
using System.Security.Principal;

namespace EVVETEC.Infrastructure.Security;

internal sealed record SandboxRunResult(bool Success, string ReasonCode, byte[]? Output = null, int NativeError = 0, string? Stage = null, int? ExitCode = null);
