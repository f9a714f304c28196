/*
 * Asks the user for a folder, first through the shell's file-open dialog over COM interop and, if
 * any step of that throws, through the WinForms folder browser. The shell path configures options,
 * filters, labels, a per-dialog client GUID and a placeholder file name, and optionally a start
 * folder. It then shows the dialog, reads the confirmed item's file-system path and reduces it to
 * a folder with FolderOf. Both paths return null on cancel, and every COM object the shell path
 * obtains is released in a finally block.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using WinForms = System.Windows.Forms;

namespace FabConnector.App
{
    /// <summary>
    /// The folder dialogs use the modern Vista file-open dialog (IFileDialog) with
    /// the folder-only option. The System.Windows.Forms.FolderBrowserDialog this
    /// replaces is a 1990s tree control that drops to a crawl on SMB and
    /// UNC-mapped network drives, while the file dialog everyone else uses
    /// browses normally. Selecting a folder here behaves exactly as before:
    /// the folder comes back.
    /// </summary>
    internal static partial class FolderPicker
    {
        // The owner is handed over as this minimal wrapper around its handle.
        private sealed class OwnerWindow : WinForms.IWin32Window
        {
            public OwnerWindow(IntPtr handle) => Handle = handle;
            public IntPtr Handle { get; }
        }

        /// <summary>
        /// Show returns this HRESULT when the user dismisses the dialog; PickModern turns it into a
        /// null result instead of an error.
        /// </summary>
        private const int HresultCancelled = unchecked((int)0x800704C7);

        // Per-dialog client GUIDs: Windows gives each distinct GUID its own
        // remembered last folder, so the PDF, NC-toolpath, DXF and STEP dialogs
        // each reopen where that particular export was last saved.
        internal static readonly Guid PdfFolderClient = new Guid("6E1C0A3B-2F4D-4B6E-9C51-0B7A1D2E5F01");
        internal static readonly Guid NcFolderClient = new Guid("6E1C0A3B-2F4D-4B6E-9C51-0B7A1D2E5F02");
        internal static readonly Guid DxfFolderClient = new Guid("6E1C0A3B-2F4D-4B6E-9C51-0B7A1D2E5F03");
        internal static readonly Guid StepFolderClient = new Guid("6E1C0A3B-2F4D-4B6E-9C51-0B7A1D2E5F04");

        /// <summary>File-name text that selects the current folder.</summary>
        internal const string ThisFolder = "(this folder)";

        /// <returns>The chosen folder, or null if cancelled.</returns>
        internal static string Pick(IntPtr owner, string title, string initialFolder, Guid clientGuid,
                                    string fileTypes, string[] extensions)
        {
            // Any exception from the shell path falls through to the folder browser. That includes
            // failing to create the dialog and a failed Show, so after a failed Show the user sees
            // the second dialog.
            try
            {
                return PickModern(owner, title, initialFolder, clientGuid, fileTypes, extensions);
            }
            catch (Exception ex)
            {
                Logger.Warn("Modern folder dialog unavailable, using legacy picker: " + ex.Message);
                return PickLegacy(owner, title, initialFolder);
            }
        }

        private static string PickModern(IntPtr owner, string title, string initialFolder, Guid clientGuid,
                                         string fileTypes, string[] extensions)
        {
            // The cast performs a QueryInterface, and an InvalidCastException here is caught by
            // Pick like any other failure.
            IFileDialog dialog = (IFileDialog)new FileOpenDialogRcw();
            try
            {
                // No folder-only option is set, so the dialog stays a file dialog. ForceFileSystem
                // keeps results to items with a file-system path, which GetDisplayName below
                // needs. NoChangeDir leaves the process working directory as it was.
                dialog.SetOptions(Fos.NoChangeDir | Fos.ForceFileSystem | Fos.NoValidate | Fos.PathMustExist
                                  | Fos.DontAddToRecent);

                // Each extension gets a leading "*". For example, {".dxf", ".dwg"} gives the spec
                // "*.dxf;*.dwg" and the name "DXF files (*.dxf, *.dwg)". A null array throws here
                // and sends Pick to the fallback.
                string spec = string.Join(";", extensions.Select(e => "*" + e));
                FilterSpec[] filters = new FilterSpec[]
                {
                    new FilterSpec
                    {
                        Name = fileTypes + " (" + string.Join(", ", extensions.Select(e => "*" + e)) + ")",
                        Spec = spec,
                    },
                    new FilterSpec { Name = "All files (*.*)", Spec = "*.*" },
                };
                // The count passed must equal the array length, because the native side reads that
                // many name/spec pairs.
                dialog.SetFileTypes((uint)filters.Length, filters);
                // File-type indices are 1-based, so this preselects the extension filter rather
                // than "All files".
                dialog.SetFileTypeIndex(1);

                dialog.SetTitle(title);
                dialog.SetOkButtonLabel("Select Folder");
                dialog.SetFileNameLabel("Folder:");
                dialog.SetClientGuid(ref clientGuid);
                // The placeholder name makes OK work without picking a file. The returned path is
                // then the current folder plus this name, which is not a directory, so FolderOf
                // falls back to its parent.
                dialog.SetFileName(ThisFolder);

                // The start folder is only forced when it exists. Otherwise the folder remembered
                // for the client GUID is used.
                if (!string.IsNullOrEmpty(initialFolder) && System.IO.Directory.Exists(initialFolder))
                {
                    IShellItem startFolder = ShellItem(initialFolder);
                    if (startFolder != null)
                    {
                        // The start item's wrapper is released right after SetFolder, whether or
                        // not SetFolder throws.
                        try { dialog.SetFolder(startFolder); }
                        finally { Marshal.ReleaseComObject(startFolder); }
                    }
                }

                // Show is declared PreserveSig, so it returns its HRESULT instead of throwing,
                // which lets a cancel be told apart from a failure.
                int hr = dialog.Show(owner);
                if (hr == HresultCancelled)
                    return null;
                if (hr != 0)
                    throw Marshal.GetExceptionForHR(hr) ?? new COMException("IFileDialog.Show failed", hr);

                dialog.GetResult(out IShellItem item);
                try
                {
                    item.GetDisplayName(Sigdn.FileSysPath, out string typed);
                    return FolderOf(typed);
                }
                finally { Marshal.ReleaseComObject(item); }
            }
            finally
            {
                // FinalReleaseComObject drops every wrapper reference to the dialog, on success,
                // cancel or exception alike.
                Marshal.FinalReleaseComObject(dialog);
            }
        }

        /// <summary>The folder a selection belongs to. GetResult() yields a FILE PATH.</summary>
        internal static string FolderOf(string path)
        {
            // Worked cases: an existing "C:\Jobs" is returned as is. "C:\Jobs\(this folder)" and
            // "C:\Jobs\a.pdf" both give "C:\Jobs" if it exists. Blank input, or a parent that does
            // not exist, gives null.
            if (string.IsNullOrWhiteSpace(path)) return null;
            if (System.IO.Directory.Exists(path)) return path;
            string dir = System.IO.Path.GetDirectoryName(path);
            return string.IsNullOrEmpty(dir) || !System.IO.Directory.Exists(dir) ? null : dir;
        }

        /// <summary>
        /// This dialog takes only the title, as its description, and the start folder; the client
        /// GUID and filters have no equivalent here.
        /// </summary>
        private static string PickLegacy(IntPtr owner, string description, string initialFolder)
        {
            using (var dialog = new WinForms.FolderBrowserDialog())
            {
                dialog.Description = description;
                dialog.ShowNewFolderButton = false;
                if (!string.IsNullOrEmpty(initialFolder) && System.IO.Directory.Exists(initialFolder))
                    dialog.SelectedPath = initialFolder;
                // The wrapper lets a raw window handle serve as the dialog's owner.
                var result = dialog.ShowDialog(new OwnerWindow(owner));
                return result == WinForms.DialogResult.OK ? dialog.SelectedPath : null;
            }
        }

        /// <summary>
        /// Returns null instead of throwing, so a start folder the shell cannot parse only costs
        /// the preset folder, not the whole dialog.
        /// </summary>
        private static IShellItem ShellItem(string path)
        {
            try
            {
                // PreserveSig = false turns a failing HRESULT into the exception caught below. The
                // interface GUID comes from IShellItem's ComImport attribute.
                SHCreateItemFromParsingName(path, IntPtr.Zero, typeof(IShellItem).GUID, out object item);
                return item as IShellItem;
            }
            catch (Exception ex)
            {
                Logger.Warn("Could not resolve start folder '" + path + "': " + ex.Message);
                return null;
            }
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
        private static extern void SHCreateItemFromParsingName(
            [MarshalAs(UnmanagedType.LPWStr)] string pszPath,
            IntPtr pbc,
            [MarshalAs(UnmanagedType.LPStruct)] Guid riid,
            [MarshalAs(UnmanagedType.Interface)] out object ppv);

        /// <summary>
        /// The layout must match the native pair of wide-string pointers, name first and spec
        /// second; reordering the fields swaps what the dialog shows.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct FilterSpec
        {
            [MarshalAs(UnmanagedType.LPWStr)] public string Name;
            [MarshalAs(UnmanagedType.LPWStr)] public string Spec;
        }

        /// <summary>
        /// The values are passed unchanged to SetOptions, and only the members listed here are ever
        /// combined.
        /// </summary>
        [Flags]
        private enum Fos : uint
        {
            NoChangeDir = 0x00000008,
            PathMustExist = 0x00000800,
            ForceFileSystem = 0x00000040,
            NoValidate = 0x00000100,
            DontAddToRecent = 0x02000000,
        }

        private enum Sigdn : uint { FileSysPath = 0x80058000 }

        /// <summary>
        /// Members must stay in native vtable order, starting with Show. Removing or reordering
        /// one, even an unused one, makes every later call hit the wrong slot.
        /// </summary>
        [ComImport, Guid("42F85136-DB7E-439C-85F1-E4075D135FC8"),
         InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IFileDialog
        {
            [PreserveSig] int Show(IntPtr hwndOwner);
            void SetFileTypes(uint cFileTypes, [MarshalAs(UnmanagedType.LPArray)] FilterSpec[] rgFilterSpec);
            void SetFileTypeIndex(uint iFileType);
            void GetFileTypeIndex(out uint piFileType);
            void Advise(IntPtr pfde, out uint pdwCookie);
            void Unadvise(uint dwCookie);
            void SetOptions(Fos fos);
            void GetOptions(out Fos pfos);
            void SetDefaultFolder(IShellItem psi);
            void SetFolder(IShellItem psi);
            void GetFolder(out IShellItem ppsi);
            void GetCurrentSelection(out IShellItem ppsi);
            void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string pszName);
            void GetFileName([MarshalAs(UnmanagedType.LPWStr)] out string pszName);
            void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string pszTitle);
            void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string pszText);
            void SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string pszLabel);
            void GetResult(out IShellItem ppsi);
            void AddPlace(IShellItem psi, int alignment);
            void SetDefaultExtension([MarshalAs(UnmanagedType.LPWStr)] string pszDefaultExtension);
            void Close([MarshalAs(UnmanagedType.Error)] int hr);
            void SetClientGuid(ref Guid guid);
            void ClearClientData();
            void SetFilter(IntPtr pFilter);
        }

        /// <summary>
        /// The same vtable-order rule applies; only GetDisplayName is called, but the earlier
        /// members keep its slot.
        /// </summary>
        [ComImport, Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE"),
         InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellItem
        {
            void BindToHandler(IntPtr pbc, ref Guid bhid, ref Guid riid, out IntPtr ppv);
            void GetParent(out IShellItem ppsi);
            void GetDisplayName(Sigdn sigdnName, [MarshalAs(UnmanagedType.LPWStr)] out string ppszName);
            void GetAttributes(uint sfgaoMask, out uint psfgaoAttribs);
            void Compare(IShellItem psi, uint hint, out int piOrder);
        }
    }
}
