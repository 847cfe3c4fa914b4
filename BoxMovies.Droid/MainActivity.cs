/*
 * Hosts the shared Xamarin.Forms app as Android's launcher activity and keeps itself in a static
 * property, so the head's services can start the file chooser and ask for permissions through it.
 * A file the chooser hands back comes in at OnActivityResult. That method turns the file's address
 * into a path and an open stream and passes both to the IData service that the shared code
 * registers.
 */
using System;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Database;
using Android.OS;
using Android.Provider;
using Android.Runtime;
using Xamarin.Forms;

namespace BoxMovies.Droid
{
    /// <summary>
    /// The listed changes, rotation among them, are handled in place rather than by recreating the
    /// activity, so OnCreate does not run again and the running App and its pages stay.
    /// </summary>
    [Activity(Label = "BoxMovies", MainLauncher = true, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation | ConfigChanges.UiMode | ConfigChanges.ScreenLayout | ConfigChanges.SmallestScreenSize)]
    public class MainActivity : global::Xamarin.Forms.Platform.Android.FormsAppCompatActivity
    {
        public const int PickFileId = 1000;
        public const int PermissionsId = 1001;

        /// <summary>
        /// Set in OnCreate before the app loads, so it is null until then and afterwards refers to
        /// the most recently created activity.
        /// </summary>
        public static MainActivity Instance { get; private set; }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            Instance = this;

            global::Xamarin.Forms.Forms.Init(this, savedInstanceState);
            LoadApplication(new App());
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }

        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);

            if (requestCode == PickFileId)
            {
                // Every pick is answered once; a cancelled one with no path and no stream.
                if (resultCode == Result.Ok && data?.Data != null)
                {
                    // The stream is opened here but never closed, so whoever receives GetResult
                    // owns it and must dispose it.
                    DependencyService.Get<IData>().GetResult(GetPath(data.Data), ContentResolver.OpenInputStream(data.Data));
                }
                else
                {
                    DependencyService.Get<IData>().GetResult(null, null);
                }
            }
        }

        // The file's path when the document lies on the device's own storage, so it can be opened in
        // place; otherwise a path that ends in the document's name and leads nowhere, so it is copied.
        string GetPath(Android.Net.Uri uri)
        {
            if (uri.Scheme == "file")
            {
                return uri.Path;
            }
            if (DocumentsContract.IsDocumentUri(this, uri) && uri.Authority == "com.android.externalstorage.documents")
            {
                // A document id "primary:Movies/films.db", for example, splits into "primary" and
                // "Movies/films.db", and the path becomes the external storage root joined with
                // "Movies/films.db". Ids of other volumes fall through to the fallback below.
                string[] split = DocumentsContract.GetDocumentId(uri).Split(':');
                if (split[0] == "primary")
                {
                    return System.IO.Path.Combine(Android.OS.Environment.ExternalStorageDirectory.AbsolutePath, split[1]);
                }
            }

            string name = uri.LastPathSegment;
            using (ICursor cursor = ContentResolver.Query(uri, null, null, null, null))
            {
                if (cursor != null && cursor.MoveToFirst())
                {
                    name = cursor.GetString(cursor.GetColumnIndex(OpenableColumns.DisplayName));
                }
            }
            // A uri path "/document/12" with the display name "films.db", for example, gives
            // "/document/12/films.db".
            return System.IO.Path.Combine(uri.Path, name);
        }
    }
}
