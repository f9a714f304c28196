using System.Runtime.InteropServices;

namespace FabConnector.App
{
    internal static partial class FolderPicker
    {
        // The shell's FileOpenDialog coclass (CLSID_FileOpenDialog): creating it gives the
        // IFileDialog the modern picker drives.
        [ComImport, Guid("DC1C5A9C-E88A-4DDE-A5A1-60F82A20AEF7"), ClassInterface(ClassInterfaceType.None)]
        private class FileOpenDialogRcw
        {
        }
    }
}
