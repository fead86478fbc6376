using System.Text;

namespace EVVETEC.Shared.Sanitization;

public static class HtmlSanitizer
{
    /// <summary>Trims surrounding white space and brings the text to Unicode form C; null becomes empty.</summary>
    public static string TrimAndNormalize(string? value) =>
        (value ?? string.Empty).Trim().Normalize(NormalizationForm.FormC);
}
