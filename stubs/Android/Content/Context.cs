// Stand-in for Android.Content (Context, Intent, ContentResolver), Android.Net.Uri, Android.Database.ICursor
// and Android.Provider (DocumentsContract, OpenableColumns): what the head needs to read a file the
// device's chooser hands back.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.Content.PM;
using Android.Database;
using Android.StandIn;

namespace Android.Content
{
    public class Context
    {
        public virtual Context ApplicationContext => this;

        public ContentResolver ContentResolver => ContentResolver.Instance;

        public Permission CheckSelfPermission(string permission) =>
            Phone.Current != null && Phone.Current.IsGranted(permission) ? Permission.Granted : Permission.Denied;
    }

    public class Intent
    {
        public const string ActionGetContent = "android.intent.action.GET_CONTENT";
        public const string ActionOpenDocument = "android.intent.action.OPEN_DOCUMENT";
        public const string ActionChooser = "android.intent.action.CHOOSER";
        public const string ActionView = "android.intent.action.VIEW";
        public const string CategoryOpenable = "android.intent.category.OPENABLE";
        public const string ExtraIntent = "android.intent.extra.INTENT";
        public const string ExtraTitle = "android.intent.extra.TITLE";

        readonly Dictionary<string, object> extras = new Dictionary<string, object>();

        public Intent()
        {
        }

        public Intent(string action)
        {
            Action = action;
        }

        public Intent(string action, Android.Net.Uri uri)
        {
            Action = action;
            Data = uri;
        }

        public string Action { get; set; }
        public string Type { get; set; }
        public Android.Net.Uri Data { get; set; }
        public ICollection<string> Categories { get; } = new List<string>();

        /// <summary>
        /// Setting the type keeps Data in this stub, and SetData keeps Type; Android's Intent
        /// clears the other one in both cases.
        /// </summary>
        public Intent SetType(string type)
        {
            Type = type;
            return this;
        }

        public Intent SetAction(string action)
        {
            Action = action;
            return this;
        }

        public Intent SetData(Android.Net.Uri data)
        {
            Data = data;
            return this;
        }

        public Intent AddCategory(string category)
        {
            Categories.Add(category);
            return this;
        }

        public Intent PutExtra(string name, string value)
        {
            extras[name] = value;
            return this;
        }

        public Intent PutExtra(string name, Intent value)
        {
            extras[name] = value;
            return this;
        }

        public string GetStringExtra(string name) => extras.TryGetValue(name, out var value) ? value as string : null;

        internal Intent GetIntentExtra(string name) => extras.TryGetValue(name, out var value) ? value as Intent : null;

        public static Intent CreateChooser(Intent target, string title) =>
            new Intent(ActionChooser).PutExtra(ExtraIntent, target).PutExtra(ExtraTitle, title);
    }

    // The documents the chooser hands out: files on the phone's storage as the external storage
    // provider's "primary:" documents, any other file of this machine as a downloads document.
    public class ContentResolver
    {
        internal const string ExternalStorageAuthority = "com.android.externalstorage.documents";
        internal const string DownloadsAuthority = "com.android.providers.downloads.documents";

        internal static readonly ContentResolver Instance = new ContentResolver();

        readonly Dictionary<string, string> downloads = new Dictionary<string, string>();

        internal Android.Net.Uri Publish(string file)
        {
            file = System.IO.Path.GetFullPath(file);
            var root = Android.OS.Environment.ExternalStorageDirectory.AbsolutePath.TrimEnd('/') + "/";
            if (file.StartsWith(root, StringComparison.Ordinal))
                return Android.Net.Uri.Parse("content://" + ExternalStorageAuthority + "/document/" + Uri.EscapeDataString("primary:" + file.Substring(root.Length)));
            lock (downloads)
            {
                var id = downloads.FirstOrDefault(d => d.Value == file).Key;
                if (id == null) downloads[id = (downloads.Count + 1).ToString()] = file;
                return Android.Net.Uri.Parse("content://" + DownloadsAuthority + "/document/" + id);
            }
        }

        string Resolve(Android.Net.Uri uri)
        {
            if (uri.Scheme == "file") return uri.Path;
            if (uri.Scheme != "content") return null;
            var id = uri.LastPathSegment;
            if (uri.Authority == ExternalStorageAuthority && id != null && id.StartsWith("primary:"))
                return System.IO.Path.Combine(Android.OS.Environment.ExternalStorageDirectory.AbsolutePath, id.Substring("primary:".Length));
            if (uri.Authority == DownloadsAuthority && id != null)
                lock (downloads) return downloads.TryGetValue(id, out var file) ? file : null;
            return null;
        }

        public Stream OpenInputStream(Android.Net.Uri uri)
        {
            var file = Resolve(uri) ?? throw new Java.IO.FileNotFoundException(uri.ToString());
            try
            {
                return new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            }
            catch (IOException ex)
            {
                throw new Java.IO.FileNotFoundException(uri + ": " + ex.Message);
            }
        }

        /// <summary>
        /// This stub ignores the projection, selection and sort order and answers one row with the
        /// display name and size, or null for a file it can't find; Android honors the projection.
        /// </summary>
        public ICursor Query(Android.Net.Uri uri, string[] projection, string selection, string[] selectionArgs, string sortOrder)
        {
            var file = Resolve(uri);
            if (file == null || !File.Exists(file)) return null;
            return new Cursor(new Dictionary<string, string>
            {
                [Android.Provider.OpenableColumns.DisplayName] = System.IO.Path.GetFileName(file),
                [Android.Provider.OpenableColumns.Size] = new FileInfo(file).Length.ToString()
            });
        }

        sealed class Cursor : ICursor
        {
            readonly List<KeyValuePair<string, string>> row;
            bool onRow;

            public Cursor(Dictionary<string, string> values)
            {
                row = values.ToList();
            }

            public int Count => 1;
            public bool MoveToFirst() => onRow = true;
            public int GetColumnIndex(string columnName) => row.FindIndex(c => c.Key == columnName);
            /// <summary>
            /// An absent column (-1), or a read before MoveToFirst, gives null here, where an
            /// Android cursor throws.
            /// </summary>
            public string GetString(int columnIndex) => onRow && columnIndex >= 0 ? row[columnIndex].Value : null;
            public long GetLong(int columnIndex) => long.Parse(GetString(columnIndex));
            public void Close() { }
            public void Dispose() { }
        }
    }
}

namespace Android.Database
{
    public interface ICursor : IDisposable
    {
        int Count { get; }
        bool MoveToFirst();
        int GetColumnIndex(string columnName);
        string GetString(int columnIndex);
        long GetLong(int columnIndex);
        void Close();
    }
}

namespace Android.Provider
{
    public static class OpenableColumns
    {
        public const string DisplayName = "_display_name";
        public const string Size = "_size";
    }

    public static class DocumentsContract
    {
        /// <summary>
        /// The context is ignored and any content authority passes; Android also requires the
        /// authority to belong to a documents provider.
        /// </summary>
        public static bool IsDocumentUri(Android.Content.Context context, Android.Net.Uri uri) =>
            uri != null && uri.Scheme == "content" && uri.PathSegments.Count == 2 && uri.PathSegments[0] == "document";

        public static string GetDocumentId(Android.Net.Uri documentUri) =>
            IsDocumentUri(null, documentUri) ? documentUri.PathSegments[1] : throw new ArgumentException("Invalid URI: " + documentUri);
    }
}

namespace Android.Net
{
    public class Uri
    {
        readonly string text;

        Uri(string text)
        {
            this.text = text;
            var colon = text.IndexOf(':');
            Scheme = colon > 0 ? text.Substring(0, colon) : null;
            var rest = colon > 0 ? text.Substring(colon + 1) : text;
            if (rest.StartsWith("//"))
            {
                var slash = rest.IndexOf('/', 2);
                Authority = slash < 0 ? rest.Substring(2) : rest.Substring(2, slash - 2);
                rest = slash < 0 ? "" : rest.Substring(slash);
            }
            var query = rest.IndexOfAny(new[] { '?', '#' });
            EncodedPath = query < 0 ? rest : rest.Substring(0, query);
        }

        public static Uri Parse(string uriString) => new Uri(uriString);

        /// <summary>
        /// The path goes in unescaped and Path unescapes it again, so a file name containing "%20"
        /// reads back with a space; Android's fromFile keeps the name as it is.
        /// </summary>
        public static Uri FromFile(Java.IO.File file) => new Uri("file://" + file.AbsolutePath);

        public string Scheme { get; }
        public string Authority { get; }
        public string EncodedPath { get; }
        public string Path => System.Uri.UnescapeDataString(EncodedPath);

        public IList<string> PathSegments =>
            EncodedPath.Split('/').Where(s => s.Length > 0).Select(System.Uri.UnescapeDataString).ToList();

        public string LastPathSegment => PathSegments.LastOrDefault();

        public override string ToString() => text;
    }
}

namespace Java.IO
{
    public class FileNotFoundException : System.IO.IOException
    {
        public FileNotFoundException(string message) : base(message)
        {
        }
    }
}
