// Stand-in for Android.Widget.Toast: the phone shows the text as a "TOAST: text" line.
using Android.Content;
using Android.StandIn;

namespace Android.Widget
{
    public enum ToastLength
    {
        Short = 0,
        Long = 1
    }

    public class Toast
    {
        readonly string text;

        Toast(string text, ToastLength duration)
        {
            this.text = text;
            Duration = duration;
        }

        public ToastLength Duration { get; set; }

        public static Toast MakeText(Context context, string text, ToastLength duration) => new Toast(text, duration);

        public void Show()
        {
            Phone.Current?.Print("TOAST: " + text);
        }
    }
}
