using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using EvdeTix.Desktop.Runtime;

namespace EvdeTix.Desktop.Ocr;

/// <summary>
/// Reads text with the add-on's Tesseract engine (x64/tesseract50.dll, languages in
/// tessdata/&lt;language&gt;.traineddata). It is available only when the add-on is installed and
/// activated. Word boxes are relative to the captured area or image.
/// </summary>
public sealed class TesseractOcrModule : IOfflineOcrModule
{
    private readonly string _directory;
    private readonly DemoOcrEntitlements _entitlements;

    public TesseractOcrModule(string installationDirectory, DemoOcrEntitlements entitlements)
    {
        _directory = installationDirectory;
        _entitlements = entitlements;
    }

    public void EnsureAvailable()
    {
        if (!_entitlements.IsOcrActivated || !File.Exists(Path.Combine(_directory, "x64", "tesseract50.dll")))
            throw new InvalidOperationException("Offline OCR add-on is not installed or activated. No activities were executed.");
    }

    public Task<OcrResult> ReadAsync(OcrRequest request, CancellationToken cancellationToken = default)
    {
        ((IOfflineOcrModule)this).ValidateRequest(request);
        var tessdata = Path.Combine(_directory, "tessdata");
        foreach (var language in request.Language.Split('+'))
            if (!File.Exists(Path.Combine(tessdata, language + ".traineddata"))) throw new ArgumentException($"OCR language '{language}' is not installed.");
        return Task.Run(() =>
        {
            var (pixels, width, height) = Capture(request);
            cancellationToken.ThrowIfCancellationRequested();
            return TesseractEngine.Read(_directory, tessdata, request.Language, pixels, width, height);
        }, cancellationToken);
    }

    /// <summary>
    /// Captures the screen area, or loads ImagePath whole, as 8-bit grey levels.
    /// </summary>
    private static (byte[] Pixels, int Width, int Height) Capture(OcrRequest request)
    {
        using var bitmap = string.IsNullOrWhiteSpace(request.ImagePath) ? new Bitmap(request.Width, request.Height, PixelFormat.Format32bppArgb) : new Bitmap(request.ImagePath);
        if (string.IsNullOrWhiteSpace(request.ImagePath))
            using (var graphics = Graphics.FromImage(bitmap)) graphics.CopyFromScreen(request.X, request.Y, 0, 0, bitmap.Size);
        var data = bitmap.LockBits(new Rectangle(Point.Empty, bitmap.Size), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try
        {
            var source = new byte[data.Stride * data.Height];
            Marshal.Copy(data.Scan0, source, 0, source.Length);
            var pixels = new byte[data.Width * data.Height];
            for (var y = 0; y < data.Height; y++)
                for (var x = 0; x < data.Width; x++)
                {
                    var i = y * data.Stride + x * 4; // blue, green, red, alpha
                    pixels[y * data.Width + x] = (byte)((source[i + 2] * 299 + source[i + 1] * 587 + source[i] * 114) / 1000);
                }
            return (pixels, data.Width, data.Height);
        }
        finally { bitmap.UnlockBits(data); }
    }

    /// <summary>
    /// The Tesseract C API, loaded from the add-on's x64 folder with its Leptonica beside it.
    /// </summary>
    private static class TesseractEngine
    {
        private const string Library = "tesseract50";
        private const int WordLevel = 3;
        private static string? _directory;

        static TesseractEngine() => NativeLibrary.SetDllImportResolver(typeof(TesseractEngine).Assembly, (name, _, _) =>
        {
            if (name != Library || _directory is null) return 0;
            NativeLibrary.Load(Path.Combine(_directory, "x64", "leptonica-1.82.0.dll"));
            return NativeLibrary.Load(Path.Combine(_directory, "x64", "tesseract50.dll"));
        });

        public static OcrResult Read(string directory, string tessdata, string language, byte[] pixels, int width, int height)
        {
            _directory ??= directory;
            var api = TessBaseAPICreate();
            try
            {
                if (TessBaseAPIInit3(api, tessdata, language) != 0) throw new InvalidOperationException("The OCR engine could not load its language data.");
                TessBaseAPISetImage(api, pixels, width, height, 1, width);
                if (TessBaseAPIRecognize(api, 0) != 0) throw new InvalidOperationException("OCR recognition failed.");
                var text = Take(TessBaseAPIGetUTF8Text(api));
                var words = new List<OcrWord>();
                var iterator = TessBaseAPIGetIterator(api);
                if (iterator != 0)
                {
                    try
                    {
                        var page = TessResultIteratorGetPageIterator(iterator);
                        do
                        {
                            var word = Take(TessResultIteratorGetUTF8Text(iterator, WordLevel)).Trim();
                            if (word.Length > 0 && TessPageIteratorBoundingBox(page, WordLevel, out var left, out var top, out var right, out var bottom) != 0)
                                words.Add(new OcrWord(word, TessResultIteratorConfidence(iterator, WordLevel), left, top, right - left, bottom - top));
                        }
                        while (TessResultIteratorNext(iterator, WordLevel) != 0);
                    }
                    finally { TessResultIteratorDelete(iterator); }
                }
                return new OcrResult(text, words);
            }
            finally
            {
                TessBaseAPIEnd(api);
                TessBaseAPIDelete(api);
            }
        }

        private static string Take(nint text)
        {
            if (text == 0) return "";
            try { return Marshal.PtrToStringUTF8(text) ?? ""; }
            finally { TessDeleteText(text); }
        }

        [DllImport(Library)] private static extern nint TessBaseAPICreate();
        [DllImport(Library)] private static extern void TessBaseAPIDelete(nint api);
        [DllImport(Library)] private static extern void TessBaseAPIEnd(nint api);
        [DllImport(Library)] private static extern int TessBaseAPIInit3(nint api, [MarshalAs(UnmanagedType.LPUTF8Str)] string dataPath, [MarshalAs(UnmanagedType.LPUTF8Str)] string language);
        [DllImport(Library)] private static extern void TessBaseAPISetImage(nint api, byte[] pixels, int width, int height, int bytesPerPixel, int bytesPerLine);
        [DllImport(Library)] private static extern int TessBaseAPIRecognize(nint api, nint monitor);
        [DllImport(Library)] private static extern nint TessBaseAPIGetUTF8Text(nint api);
        [DllImport(Library)] private static extern nint TessBaseAPIGetIterator(nint api);
        [DllImport(Library)] private static extern void TessDeleteText(nint text);
        [DllImport(Library)] private static extern void TessResultIteratorDelete(nint iterator);
        [DllImport(Library)] private static extern nint TessResultIteratorGetPageIterator(nint iterator);
        [DllImport(Library)] private static extern int TessResultIteratorNext(nint iterator, int level);
        [DllImport(Library)] private static extern nint TessResultIteratorGetUTF8Text(nint iterator, int level);
        [DllImport(Library)] private static extern float TessResultIteratorConfidence(nint iterator, int level);
        [DllImport(Library)] private static extern int TessPageIteratorBoundingBox(nint iterator, int level, out int left, out int top, out int right, out int bottom);
    }
}
