// STAND-IN for the Tesseract .NET wrapper (the NuGet package "Tesseract", not served here): only the
// members FabConnector's MarkOcr and NativeSetup call. The recognition itself is handed on to
// Debian's tesseract-ocr program, with the language data folder, the page segmentation mode and
// every variable set passed on to it.

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;

namespace Tesseract
{
    /// <summary>Where the native libraries are looked for (the real package spells it so). The
    /// stand-in runs the tesseract program on PATH, so the path set goes unused.</summary>
    public static class TesseractEnviornment
    {
        public static string CustomSearchPath { set { } }
    }

    public enum EngineMode { Default = 3 }

    public enum PageSegMode { SingleLine = 7 }

    public sealed class TesseractEngine : IDisposable
    {
        readonly string _dataPath, _language;
        readonly EngineMode _mode;
        readonly Dictionary<string, string> _variables = new Dictionary<string, string>();

        public TesseractEngine(string datapath, string language, EngineMode engineMode)
        {
            if (!File.Exists(Path.Combine(datapath, language + ".traineddata")))
                throw new ArgumentException($"No {language}.traineddata in {datapath}.");
            (_dataPath, _language, _mode) = (datapath, language, engineMode);
        }

        public bool SetVariable(string name, string value)
        {
            _variables[name] = value;
            return true;
        }

        /// <summary>Recognises the image: tesseract &lt;image&gt; stdout, with this engine's settings.</summary>
        public Page Process(Pix image, PageSegMode pageSegMode)
        {
            var args = new StringBuilder($"\"{image.File}\" stdout --tessdata-dir \"{_dataPath}\" -l {_language} --oem {(int)_mode} --psm {(int)pageSegMode}");
            foreach (var v in _variables) args.Append($" -c \"{v.Key}={v.Value}\"");
            using (var run = System.Diagnostics.Process.Start(new ProcessStartInfo("tesseract", args.ToString())
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8,
            }))
            {
                var errors = run.StandardError.ReadToEndAsync();
                var text = run.StandardOutput.ReadToEnd();
                run.WaitForExit();
                if (run.ExitCode != 0) throw new InvalidOperationException("tesseract failed: " + errors.Result.Trim());
                return new Page(text);
            }
        }

        public void Dispose() { }
    }

    /// <summary>An image handed to the engine: here a PNG file.</summary>
    public sealed class Pix : IDisposable
    {
        internal readonly string File = Path.Combine(Path.GetTempPath(), "fabconnector-ocr-" + Guid.NewGuid().ToString("N") + ".png");
        public void Dispose() { try { System.IO.File.Delete(File); } catch (IOException) { } }
    }

    public static class PixConverter
    {
        public static Pix ToPix(Bitmap img)
        {
            var pix = new Pix();
            img.Save(pix.File, ImageFormat.Png);
            return pix;
        }
    }

    public sealed class Page : IDisposable
    {
        readonly string _text;
        internal Page(string text) => _text = text;
        public string GetText() => _text;
        public void Dispose() { }
    }
}
