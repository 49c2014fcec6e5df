/*
 * Describes offline OCR requests and results, and the module contract that reads text from either
 * a screen rectangle or an image file. The default ValidateRequest first requires the module to be
 * available and then applies the shared request checks.
 */
namespace EvdeTix.Desktop.Runtime;
public sealed record OcrRequest(int X, int Y, int Width, int Height, string Language = "eng", string? ImagePath = null);
public sealed record OcrWord(string Text, float Confidence, int Left, int Top, int Width, int Height);
public sealed record OcrResult(string Text, IReadOnlyList<OcrWord> Words);
public interface IOfflineOcrModule
{
    void EnsureAvailable();
    Task<OcrResult> ReadAsync(OcrRequest request, CancellationToken cancellationToken = default);
    void ValidateRequest(OcrRequest request) { EnsureAvailable(); OcrRequestValidation.Validate(request); }
}
public static class OcrRequestValidation
{
    public static void Validate(OcrRequest request)
    {
        // Language must be one or more codes of three lowercase letters, each with an optional
        // underscore suffix and joined by plus signs, such as "eng+abc_def". NonBacktracking keeps
        // the match time linear.
        if (string.IsNullOrWhiteSpace(request.Language) || request.Language.Length > 128 || !System.Text.RegularExpressions.Regex.IsMatch(request.Language, "^[a-z]{3}(_[a-z]+)?(\\+[a-z]{3}(_[a-z]+)?)*$", System.Text.RegularExpressions.RegexOptions.NonBacktracking)) throw new ArgumentException("Choose an installed OCR language.");
        // Region limits apply only when no image path is given. For example, 4096x4096 gives
        // 16,777,216 pixels, which is over 12,000,000 and is rejected. The long casts stop the
        // products and sums from overflowing int.
        if (string.IsNullOrWhiteSpace(request.ImagePath) && (request.Width <= 0 || request.Height <= 0 || request.Width > 4096 || request.Height > 4096 || (long)request.Width*request.Height > 12000000 || (long)request.X+request.Width > int.MaxValue || (long)request.Y+request.Height > int.MaxValue)) throw new ArgumentException("Choose a screen area before running OCR. Width and height must be positive, at most 4096 per side and 12 million pixels.");
    }
}
