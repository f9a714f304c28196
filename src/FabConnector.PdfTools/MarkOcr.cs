/*
 * Wraps a Tesseract engine that reads a cropped bitmap as a single line of text. Create must be
 * called first: it points the wrapper at the native folder, checks for the English model and
 * limits the recognised characters. Read then cleans up the result, and Dispose frees the engine.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using Tesseract;

namespace FabConnector.PdfTools
{
    /// <summary>Reads the text out of the mark on a page, treating it as a single line of text.</summary>
    internal sealed class MarkOcr : IDisposable
    {
        private readonly TesseractEngine _engine;

        private MarkOcr(TesseractEngine engine) => _engine = engine;

        public static MarkOcr Create()
        {
            // Runs before the engine is built so the native libraries are looked up in the
            // assembly's folder.
            NativeSetup.Ensure();
            string tessdata = Path.Combine(NativeSetup.Folder, "tessdata");
            if (!File.Exists(Path.Combine(tessdata, "eng.traineddata")))
                throw new FileNotFoundException("The OCR model is missing: " + Path.Combine(tessdata, "eng.traineddata") + ". Reinstall the connector.");

            var engine = new TesseractEngine(tessdata, "eng", EngineMode.Default);
            // Only letters, digits, space and a few filename characters are recognised.
            engine.SetVariable("tessedit_char_whitelist",
                "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789-_./ ");
            return new MarkOcr(engine);
        }

        public string Read(Bitmap crop)
        {
            using (Pix pix = PixConverter.ToPix(crop))
            using (Page page = _engine.Process(pix, PageSegMode.SingleLine))
            {
                // A null result becomes empty, and line breaks become spaces.
                string text = (page.GetText() ?? "").Replace("\r", " ").Replace("\n", " ");
                text = Regex.Replace(text, @"\s+", " ");
                // For example, "-AB  12\n" becomes "AB 12".
                return text.Trim(' ', '.', '_', '-', '/');
            }
        }

        public void Dispose() => _engine.Dispose();
    }
}
