// Stand-in for Android.OS.Environment and StatFs on the stand-in phone: the external storage root is
// EXTERNAL_STORAGE and the data folder ANDROID_DATA, as on Android.
using System.IO;

namespace Android.OS
{
    public static class Environment
    {
        public static string DirectoryDocuments = "Documents";

        public static Java.IO.File ExternalStorageDirectory => new Java.IO.File(Root("EXTERNAL_STORAGE", "sdcard"));

        public static Java.IO.File DataDirectory => new Java.IO.File(Root("ANDROID_DATA", "data"));

        public static Java.IO.File GetExternalStoragePublicDirectory(string type) => new Java.IO.File(Path.Combine(ExternalStorageDirectory.AbsolutePath, type));

        static string Root(string variable, string name)
        {
            var path = System.Environment.GetEnvironmentVariable(variable);
            return string.IsNullOrEmpty(path) ? Path.Combine(Path.GetTempPath(), "BoxMoviesPhone", name) : path;
        }
    }

    public class StatFs
    {
        readonly DriveInfo drive;

        public StatFs(string path)
        {
            drive = new DriveInfo(Path.GetFullPath(path));
        }

        // Sizes in 4 KiB blocks, as an ext4 data partition reports them.
        public int BlockSize => 4096;
        public int AvailableBlocks => (int)System.Math.Min(int.MaxValue, drive.AvailableFreeSpace / BlockSize);
    }
}

namespace Java.IO
{
    public class File
    {
        public File(string path)
        {
            AbsolutePath = System.IO.Path.GetFullPath(path);
        }

        public string AbsolutePath { get; }
        public string Path => AbsolutePath;
    }
}
