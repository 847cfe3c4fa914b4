/*
 * Carries out the shared pages' platform requests on Android and is registered for
 * DependencyService by the assembly attribute. Every request goes through MainActivity.Instance,
 * so it works only after that activity's OnCreate has run. Permission requests and file picks are
 * answered later to MainActivity, not to the caller.
 */
using System.Linq;

using Android;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Widget;
using Xamarin.Forms;

[assembly: Dependency(typeof(BoxMovies.Droid.OsAndroid))]
namespace BoxMovies.Droid
{
    public class OsAndroid : IOsAndroid
    {
        static readonly string[] storagePermissions = { Manifest.Permission.ReadExternalStorage, Manifest.Permission.WriteExternalStorage };

        // True when the storage permissions are granted; otherwise asks the user for them and returns
        // false, and the caller's action can be repeated once they are given.
        public bool GetPermissions()
        {
            // Below Android 6.0, storage permissions are granted at install, so there is nothing
            // to ask.
            if (Build.VERSION.SdkInt < BuildVersionCodes.M)
            {
                return true;
            }
            MainActivity activity = MainActivity.Instance;
            if (storagePermissions.All(p => activity.CheckSelfPermission(p) == Permission.Granted))
            {
                return true;
            }
            activity.RequestPermissions(storagePermissions, MainActivity.PermissionsId);
            return false;
        }

        public void OpenFilePicker(string mime)
        {
            Intent intent = new Intent(Intent.ActionGetContent);
            intent.SetType(mime);
            intent.AddCategory(Intent.CategoryOpenable);
            // The pick comes back to MainActivity.OnActivityResult under PickFileId.
            MainActivity.Instance.StartActivityForResult(Intent.CreateChooser(intent, "Выберите файл"), MainActivity.PickFileId);
        }

        public void ShowMessage(string text, int ms)
        {
            MainActivity.Instance.RunOnUiThread(() =>
            {
                // The duration only chooses between Android's two toast lengths: 3000 gives Long,
                // while 2000 or less gives Short.
                Toast.MakeText(Android.App.Application.Context, text, ms > 2000 ? ToastLength.Long : ToastLength.Short).Show();
            });
        }
    }
}
