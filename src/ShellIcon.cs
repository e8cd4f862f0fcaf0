using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DockLite;

/// <summary>An entry of a folder listing, grouped by Type (Folders, Applications, Images, …).</summary>
public sealed record DesktopEntry(string Name, string Path, string Type, ImageSource? Icon);

/// <summary>The small icon that Windows Explorer shows for a file or a folder.</summary>
public static class ShellIcon
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct FileInfo
    {
        public IntPtr Icon;
        public int IconIndex;
        public uint Attributes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string DisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)] public string TypeName;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SHGetFileInfo(string path, uint attributes, ref FileInfo info, uint size, uint flags);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr icon);

    /// <summary>A frozen copy of the icon, or null where Windows gives none.</summary>
    public static ImageSource? Get(string path)
    {
        FileInfo info = new();
        // 0x100 asks for the icon handle and 0x1 for its small size.
        if (SHGetFileInfo(path, 0, ref info, (uint)Marshal.SizeOf<FileInfo>(), 0x101) == IntPtr.Zero
            || info.Icon == IntPtr.Zero) return null;
        try
        {
            BitmapSource image = Imaging.CreateBitmapSourceFromHIcon(info.Icon, Int32Rect.Empty,
                                                                     BitmapSizeOptions.FromEmptyOptions());
            image.Freeze();
            return image;
        }
        // The copy no longer needs the handle, and Windows does not free it on its own.
        finally { DestroyIcon(info.Icon); }
    }
}
