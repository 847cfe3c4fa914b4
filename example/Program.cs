// Android's part and no more: the phone's folders (EXTERNAL_STORAGE, ANDROID_DATA, and the app's private
// files as its home, where Settings.xml goes), the runtime's code pages (cp1251), then the launcher starts
// MainActivity and the console is the phone's screen and touch (see README: show, tap, type, back ...).
using System;
using System.Text;
using Android.StandIn;

Phone.Prepare();
Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
Phone.RunConsole(typeof(BoxMovies.Droid.MainActivity), Console.In, Console.Out);
