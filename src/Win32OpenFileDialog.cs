/*
 * Shows the Windows open-file dialog through a P/Invoke call to GetOpenFileNameW and returns the
 * image path the user picks. PickImage allocates an unmanaged UTF-16 buffer and passes it to the
 * dialog inside a marshalled OPENFILENAME structure. It then reads the chosen path back out of the
 * buffer and frees the buffer on every path out.
 */
using System;
using System.Runtime.InteropServices;

namespace GraveBuilder
{
    /// The system's open-file dialog (comdlg32's GetOpenFileNameW), filtered to PNG and JPEG.
    internal static class Win32OpenFileDialog
    {
        /// <summary>
        /// Field order and types must match the native OPENFILENAMEW layout, because the structure
        /// is passed by reference. CharSet.Unicode makes the string fields go over as UTF-16
        /// pointers.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct OpenFileName
        {
            public int lStructSize;
            public IntPtr hwndOwner;
            public IntPtr hInstance;
            public string lpstrFilter;
            public IntPtr lpstrCustomFilter;
            public int nMaxCustFilter;
            public int nFilterIndex;
            public IntPtr lpstrFile;
            public int nMaxFile;
            public IntPtr lpstrFileTitle;
            public int nMaxFileTitle;
            public string lpstrInitialDir;
            public string lpstrTitle;
            public int Flags;
            public short nFileOffset;
            public short nFileExtension;
            public string lpstrDefExt;
            public IntPtr lCustData;
            public IntPtr lpfnHook;
            public IntPtr lpTemplateName;
            public IntPtr pvReserved;
            public int dwReserved;
            public int FlagsEx;
        }

        private const int OFN_FILEMUSTEXIST = 0x1000, OFN_PATHMUSTEXIST = 0x800, OFN_NOCHANGEDIR = 0x8;
        /// <summary>
        /// Counted in characters, not bytes: the buffer holds 1024 UTF-16 characters, which is 2048
        /// bytes, and nMaxFile passes the same character count.
        /// </summary>
        private const int MaxPath = 1024;

        [DllImport("comdlg32", CharSet = CharSet.Unicode)]
        private static extern bool GetOpenFileNameW(ref OpenFileName ofn);

        /// The chosen file's path, or null when the user cancels.
        public static string PickImage(string initialDir)
        {
            IntPtr buffer = Marshal.AllocHGlobal(MaxPath * 2);
            try
            {
                // The dialog uses the buffer's starting text as the initial file name, so an empty
                // string leaves the name box blank.
                Marshal.WriteInt16(buffer, 0);
                var ofn = new OpenFileName
                {
                    lStructSize = Marshal.SizeOf<OpenFileName>(),
                    lpstrFilter = "Images (*.png;*.jpg;*.jpeg)\0*.png;*.jpg;*.jpeg\0",
                    nFilterIndex = 1,
                    lpstrFile = buffer,
                    nMaxFile = MaxPath,
                    lpstrInitialDir = initialDir,
                    lpstrTitle = "Choose an image",
                    Flags = OFN_FILEMUSTEXIST | OFN_PATHMUSTEXIST | OFN_NOCHANGEDIR,
                };
                // A false return covers both a cancel and a failure of the call, and both give
                // null.
                if (!GetOpenFileNameW(ref ofn)) return null;
                string path = Marshal.PtrToStringUni(buffer);
                return string.IsNullOrEmpty(path) ? null : path;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
    }
}
