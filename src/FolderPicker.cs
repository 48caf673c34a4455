/*
 * Shows the Windows shell open dialog in folder-picking mode through COM interop and returns the
 * chosen folder's file-system path, or null when the dialog's Show result is nonzero. Show creates
 * the dialog from its class id, adds folder, file-system-only and path-must-exist options to the
 * dialog's existing ones, sets the labels, optionally points the dialog at an existing start
 * folder, runs it modally over the owner's window handle and reads the path of the result item.
 * The private interfaces only describe the COM method layouts that these calls rely on. The dialog
 * object is released in finally whether Show returns or throws.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace CombinedPrintScheduler
{
    /// <summary>
    /// Modern Vista/Win7+ folder picker via IFileOpenDialog with FOS_PICKFOLDERS.
    /// Returns the chosen path or null if the user cancels.
    /// </summary>
    internal static class FolderPicker
    {
        /// <summary>
        /// Class id handed to Type.GetTypeFromCLSID to create the shell dialog object.
        /// </summary>
        private static readonly Guid CLSID_FileOpenDialog = new Guid("DC1C5A9C-E88A-4dde-A5A1-60F82A20AEF7");
        /// <summary>
        /// Interface id passed to SHCreateItemFromParsingName so that it returns an IShellItem for
        /// the start folder.
        /// </summary>
        private static readonly Guid IID_IShellItem       = new Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE");

        /// <summary>
        /// The methods are listed in vtable order, and the calls are dispatched by slot position.
        /// Removing, reordering or inserting any entry, even an unused one, would make later calls
        /// reach the wrong native method.
        /// </summary>
        [ComImport, Guid("42F85136-DB7E-439C-85F1-E4075D135FC8"),
         InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IFileOpenDialog
        {
            /// <summary>
            /// PreserveSig keeps the HRESULT as the int return value instead of turning a cancel or
            /// a failure into an exception, so Show can test it against zero.
            /// </summary>
            [PreserveSig]            int    Show(IntPtr hwndOwner);
                                     void   SetFileTypes(uint cFileTypes, IntPtr rgFilterSpec);
                                     void   SetFileTypeIndex(uint iFileType);
                                     void   GetFileTypeIndex(out uint piFileType);
                                     void   Advise(IntPtr pfde, out uint pdwCookie);
                                     void   Unadvise(uint dwCookie);
                                     void   SetOptions(uint fos);
                                     void   GetOptions(out uint pfos);
                                     void   SetDefaultFolder([MarshalAs(UnmanagedType.Interface)] IShellItem psi);
                                     void   SetFolder([MarshalAs(UnmanagedType.Interface)] IShellItem psi);
                                     void   GetFolder([MarshalAs(UnmanagedType.Interface)] out IShellItem ppsi);
                                     void   GetCurrentSelection([MarshalAs(UnmanagedType.Interface)] out IShellItem ppsi);
                                     void   SetFileName([MarshalAs(UnmanagedType.LPWStr)] string pszName);
                                     void   GetFileName([MarshalAs(UnmanagedType.LPWStr)] out string pszName);
                                     void   SetTitle([MarshalAs(UnmanagedType.LPWStr)] string pszTitle);
                                     void   SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string pszText);
                                     void   SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string pszLabel);
                                     void   GetResult([MarshalAs(UnmanagedType.Interface)] out IShellItem ppsi);
                                     void   AddPlace([MarshalAs(UnmanagedType.Interface)] IShellItem psi, int fdap);
                                     void   SetDefaultExtension([MarshalAs(UnmanagedType.LPWStr)] string pszDefaultExtension);
                                     void   Close(int hr);
                                     void   SetClientGuid(ref Guid guid);
                                     void   ClearClientData();
                                     void   SetFilter(IntPtr pFilter);
                                     void   GetResults([MarshalAs(UnmanagedType.Interface)] out IShellItemArray ppenum);
                                     void   GetSelectedItems([MarshalAs(UnmanagedType.Interface)] out IShellItemArray ppenum);
        }

        /// <summary>
        /// The same slot-order rule applies here: only GetDisplayName is called, but the earlier
        /// entries must stay in place to keep its position.
        /// </summary>
        [ComImport, Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE"),
         InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellItem
        {
            void BindToHandler(IntPtr pbc, ref Guid bhid, ref Guid riid, out IntPtr ppv);
            void GetParent([MarshalAs(UnmanagedType.Interface)] out IShellItem ppsi);
            void GetDisplayName(uint sigdnName, [MarshalAs(UnmanagedType.LPWStr)] out string ppszName);
            void GetAttributes(uint sfgaoMask, out uint psfgaoAttribs);
            void Compare([MarshalAs(UnmanagedType.Interface)] IShellItem psi, uint hint, out int piOrder);
        }

        /// <summary>
        /// Declared so that GetResults and GetSelectedItems have a type to return; Show never calls
        /// them.
        /// </summary>
        [ComImport, Guid("B63EA76D-1F85-456F-A19C-48159EFA858B"),
         InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellItemArray
        {
            void BindToHandler(IntPtr pbc, ref Guid rbhid, ref Guid riid, out IntPtr ppv);
            void GetPropertyStore(int flags, ref Guid riid, out IntPtr ppv);
            void GetPropertyDescriptionList(IntPtr keyType, ref Guid riid, out IntPtr ppv);
            void GetAttributes(int dwAttribFlags, uint sfgaoMask, out uint psfgaoAttribs);
            void GetCount(out uint pdwNumItems);
            void GetItemAt(uint dwIndex, [MarshalAs(UnmanagedType.Interface)] out IShellItem ppsi);
            void EnumItems(out IntPtr ppenumShellItems);
        }

        // Options
        private const uint FOS_PICKFOLDERS      = 0x00000020;
        /// <summary>
        /// Limits choices to real file-system folders, which is what lets the SIGDN_FILESYSPATH
        /// request below return a usable path.
        /// </summary>
        private const uint FOS_FORCEFILESYSTEM  = 0x00000040;
        private const uint FOS_PATHMUSTEXIST    = 0x00000800;
        // SIGDN values
        private const uint SIGDN_FILESYSPATH = 0x80058000;

        /// <summary>
        /// PreserveSig = false turns a failing HRESULT into an exception, which the try around the
        /// start-folder setup catches.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
        private static extern void SHCreateItemFromParsingName(
            [MarshalAs(UnmanagedType.LPWStr)] string pszPath,
            IntPtr pbc,
            ref Guid riid,
            [MarshalAs(UnmanagedType.Interface)] out IShellItem ppv);

        /// <summary>Open the modern folder picker. Returns selected path or null if cancelled.</summary>
        public static string? Show(Window? owner = null, string title = "בחר תיקייה", string? initialPath = null, string okLabel = "בחר תיקייה")
        {
            // Declared outside the try so finally can release whatever was created; it stays null
            // if creation throws.
            IFileOpenDialog? dlg = null;
            try
            {
                dlg = (IFileOpenDialog)Activator.CreateInstance(Type.GetTypeFromCLSID(CLSID_FileOpenDialog)!)!;
                // The current options are read and ORed in so the dialog's own default flags are
                // kept.
                dlg.GetOptions(out var opts);
                dlg.SetOptions(opts | FOS_PICKFOLDERS | FOS_FORCEFILESYSTEM | FOS_PATHMUSTEXIST);
                if (!string.IsNullOrEmpty(title))   dlg.SetTitle(title);
                if (!string.IsNullOrEmpty(okLabel)) dlg.SetOkButtonLabel(okLabel);
                dlg.SetFileNameLabel("תיקייה:");

                // Only an existing folder is handed to the shell, and any failure there drops just
                // the start folder, not the whole picker.
                if (!string.IsNullOrEmpty(initialPath) && System.IO.Directory.Exists(initialPath))
                {
                    try
                    {
                        var iid = IID_IShellItem;
                        SHCreateItemFromParsingName(initialPath, IntPtr.Zero, ref iid, out var init);
                        dlg.SetFolder(init);
                    }
                    catch { /* ignore — picker falls back to default */ }
                }

                // With no owner, the dialog gets IntPtr.Zero as its parent, and an owner window
                // that has not yet been shown also yields a zero handle.
                var hwnd = owner != null ? new WindowInteropHelper(owner).Handle : IntPtr.Zero;
                // Blocks until the user closes the dialog.
                int hr = dlg.Show(hwnd);
                if (hr != 0) return null; // user cancelled

                dlg.GetResult(out var item);
                // SIGDN_FILESYSPATH asks for a plain path such as C:\Projects\Plots rather than a
                // shell display name.
                item.GetDisplayName(SIGDN_FILESYSPATH, out var path);
                return path;
            }
            finally
            {
                // Releases the COM wrapper immediately instead of waiting for garbage collection.
                if (dlg != null) Marshal.ReleaseComObject(dlg);
            }
        }
    }
}
