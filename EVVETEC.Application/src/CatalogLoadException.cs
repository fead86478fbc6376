/*
 * Exception raised for catalog loading failures, carrying a message and an optional inner cause.
 */
using System.Net.Http;
using EVVETEC.Installation.Validation;
using EVVETEC.Shared.Models;

namespace EVVETEC.Application;

public sealed class CatalogLoadException(string message, Exception? inner = null)
    : Exception(message, inner);
