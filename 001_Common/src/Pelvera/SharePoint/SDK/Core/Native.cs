using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Pelvera.SharePoint.SDK.Core
{
    /// <summary>
    /// File system calls made straight to Windows, so paths longer than MAX_PATH (260 characters)
    /// work.
    /// </summary>
    public static class Native
    {
        public static class Directory
        {
            private const string LongPathPrefix = @"\\?\";
            private const string LongUncPrefix = @"\\?\UNC\";
            private const int ErrorAlreadyExists = 183;

            [DllImport("kernel32.dll", EntryPoint = "CreateDirectoryW", CharSet = CharSet.Unicode, SetLastError = true)]
            private static extern bool CreateDirectoryW(string pathName, IntPtr securityAttributes);

            /// <summary>
            /// Creates the folder and every missing folder above it; folders that exist are left
            /// as they are. A failure other than "already exists" throws a Win32Exception.
            /// </summary>
            /// <param name="path">a full local ("C:\a\b") or UNC ("\\server\share\a") path</param>
            public static void CreateDirectory(string path)
            {
                string longPath;
                if (path.StartsWith(LongPathPrefix, StringComparison.Ordinal))
                {
                    longPath = path;
                }
                else if (path.StartsWith(@"\\", StringComparison.Ordinal))
                {
                    longPath = LongUncPrefix + path.Substring(2);
                }
                else
                {
                    longPath = LongPathPrefix + path;
                }
                longPath = longPath.TrimEnd('\\');

                // The volume or share is never created: with a UNC path the first folder is the
                // one after "\\?\UNC\server\share", otherwise the one after "\\?\C:".
                int start = longPath.StartsWith(LongUncPrefix, StringComparison.Ordinal)
                    ? longPath.IndexOf('\\', longPath.IndexOf('\\', LongUncPrefix.Length) + 1)
                    : longPath.IndexOf('\\', LongPathPrefix.Length);
                while (start > 0)
                {
                    int next = longPath.IndexOf('\\', start + 1);
                    string folder = next < 0 ? longPath : longPath.Substring(0, next);
                    if (!CreateDirectoryW(folder, IntPtr.Zero))
                    {
                        int error = Marshal.GetLastWin32Error();
                        if (error != ErrorAlreadyExists)
                        {
                            throw new Win32Exception(error, folder);
                        }
                    }
                    start = next;
                }
            }
        }
    }
}
