using System.Collections.Concurrent;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using EVVETEC.Shared;

namespace EVVETEC.Infrastructure.Logging;

/// <summary>
/// Log levels, ordered from least to most severe.
/// </summary>
public enum LogSeverity
{
    Debug,
    Info,
    Warning,
    Error
}
