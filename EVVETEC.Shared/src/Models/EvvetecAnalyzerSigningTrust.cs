/*
 * Holds a key id paired with a base64-encoded SubjectPublicKeyInfo public key. The two constants
 * belong together and change as a pair.
 */
namespace EVVETEC.Shared.Models;

public static class EvvetecAnalyzerSigningTrust
{
    public const string KeyId = "of-gie-module-20261021";
    public const string PublicKeySpkiBase64 =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE42frmov5uY+xgdVjcOHrSH5TFAWuErkCTiLudiuZc+sfgTwskKw56q1AfbGP6Efxg8Se6XD9KNRYxUrTnvKEjw==";
}
