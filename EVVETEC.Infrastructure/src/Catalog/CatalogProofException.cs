/*
 * Describes a failed catalog signature check with a reason code, HTTP status and two optional
 * diagnostic strings. The constructor keeps each optional string only if it passes a length limit
 * and character whitelist, and stores null otherwise.
 */
using System.Linq;
using System.Security.Cryptography;

namespace EVVETEC.Infrastructure.Catalog;

/// <summary>
/// A catalog response failed signature verification. Contains no token or private-key material.
/// </summary>
public sealed class CatalogProofException : CryptographicException
{
    internal CatalogProofException(
        string reasonCode,
        int httpStatus,
        string? correlationId,
        string? verificationStep = null)
        : base("Katalog yanıtının imza doğrulaması başarısız: " + reasonCode)
    {
        ReasonCode = reasonCode;
        HttpStatus = httpStatus;
        // The step is kept only when it is at most 40 characters of uppercase ASCII letters,
        // digits or underscore. For example, "SIG_STEP_2" is kept, while "sig step" becomes null.
        VerificationStep = verificationStep is not null &&
            verificationStep.Length <= 40 &&
            verificationStep.All(static c => c is >= 'A' and <= 'Z' or >= '0' and <= '9' or '_')
                ? verificationStep
                : null;
        // The correlation id is kept only when it is at most 128 ASCII letters, digits or any of
        // "-", "_" and ".". Anything else becomes null rather than causing a throw.
        CorrelationId = correlationId is not null &&
            correlationId.Length <= 128 &&
            correlationId.All(static c => char.IsAsciiLetterOrDigit(c) || "-_.".Contains(c))
                ? correlationId
                : null;
    }

    public string ReasonCode { get; }

    public string Stage => "catalog-signature";

    public int HttpStatus { get; }

    public string? CorrelationId { get; }

    public string? VerificationStep { get; }
}
