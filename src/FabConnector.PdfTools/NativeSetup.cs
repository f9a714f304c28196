using System;
using System.IO;
using Tesseract;

namespace FabConnector.PdfTools
{
    /// <summary>
    /// Points the Tesseract wrapper at the folder the connector's assembly is loaded from.
    /// </summary>
    internal static class NativeSetup
    {
        private static bool _done;

        /// <summary>
        /// Falls back to the application base directory when the assembly location yields no
        /// directory.
        /// </summary>
        public static string Folder =>
            Path.GetDirectoryName(typeof(NativeSetup).Assembly.Location) ?? AppDomain.CurrentDomain.BaseDirectory;

        public static void Ensure()
        {
            if (_done)
                return;
            // Set before the attempt, so a failed assignment is not tried again on later calls.
            _done = true;
            try
            {
                TesseractEnviornment.CustomSearchPath = Folder;
            }
            catch
            {
            }
        }
    }
}
