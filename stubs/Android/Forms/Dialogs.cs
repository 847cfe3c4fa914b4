// The renderer's dialogs: DisplayAlert, DisplayPromptAsync and DisplayActionSheet are shown as ALERT,
// PROMPT and ACTIONS lines; the next input line answers (a button's text; for a prompt the text typed,
// its cancel button's text cancels). The back key cancels an alert or an action sheet, as on Android.
using System.Linq;
using Android.StandIn;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms.Platform.Android
{
    static class Dialogs
    {
        // A phone closed after a crash never destroys its activity, so its platform is still
        // subscribed; the new one takes the dialogs over, or each dialog would be asked twice.
        static AppPlatform subscribed;

        public static void Subscribe(AppPlatform platform)
        {
            if (subscribed != null) Unsubscribe(subscribed);
            subscribed = platform;
            MessagingCenter.Subscribe<Page, AlertArguments>(platform, Page.AlertSignalName, (sender, arguments) => Alert(arguments));
            MessagingCenter.Subscribe<Page, PromptArguments>(platform, Page.PromptSignalName, (sender, arguments) => Prompt(arguments));
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(platform, Page.ActionSheetSignalName, (sender, arguments) => ActionSheet(arguments));
        }

        public static void Unsubscribe(AppPlatform platform)
        {
            MessagingCenter.Unsubscribe<Page, AlertArguments>(platform, Page.AlertSignalName);
            MessagingCenter.Unsubscribe<Page, PromptArguments>(platform, Page.PromptSignalName);
            MessagingCenter.Unsubscribe<Page, ActionSheetArguments>(platform, Page.ActionSheetSignalName);
        }

        static string Button(string text) => text == null ? "" : " [" + Screen.Escape(text) + "]";

        static void Alert(AlertArguments arguments)
        {
            Phone.Current.Ask("ALERT " + Screen.Quote(arguments.Title) + " " + Screen.Quote(arguments.Message) + Button(arguments.Accept) + Button(arguments.Cancel), line =>
            {
                var text = Screen.Unescape(line.Trim());
                if (arguments.Accept != null && text == arguments.Accept) arguments.SetResult(true);
                else if (arguments.Cancel != null && text == arguments.Cancel) arguments.SetResult(false);
                else if (text == "back") arguments.SetResult(false);
                else
                {
                    Phone.Current.Print("No such button: " + line.Trim());
                    return false;
                }
                return true;
            });
        }

        static void Prompt(PromptArguments arguments)
        {
            var initial = string.IsNullOrEmpty(arguments.InitialValue) ? "" : " text " + Screen.Quote(arguments.InitialValue);
            var placeholder = string.IsNullOrEmpty(arguments.Placeholder) ? "" : " placeholder " + Screen.Quote(arguments.Placeholder);
            Phone.Current.Ask("PROMPT " + Screen.Quote(arguments.Title) + " " + Screen.Quote(arguments.Message) + initial + placeholder + Button(arguments.Accept) + Button(arguments.Cancel), line =>
            {
                var text = Screen.Unescape(line);
                // A typed line equal to the cancel button's text cancels, so that text can't be
                // given as an answer; on Android the buttons are separate from the entry.
                if (text == arguments.Cancel) arguments.SetResult(null);
                else
                {
                    if (arguments.MaxLength >= 0 && text.Length > arguments.MaxLength) text = text.Substring(0, arguments.MaxLength);
                    arguments.SetResult(text);
                }
                return true;
            });
        }

        static void ActionSheet(ActionSheetArguments arguments)
        {
            var buttons = arguments.Buttons?.Where(b => b != null).ToList() ?? new System.Collections.Generic.List<string>();
            Phone.Current.Ask("ACTIONS " + Screen.Quote(arguments.Title) + string.Concat(buttons.Select(Button)) + Button(arguments.Destruction) + Button(arguments.Cancel), line =>
            {
                var text = Screen.Unescape(line.Trim());
                if (buttons.Contains(text) || text == arguments.Destruction || text == arguments.Cancel) arguments.SetResult(text);
                else if (text == "back") arguments.SetResult(null);
                else
                {
                    Phone.Current.Print("No such button: " + line.Trim());
                    return false;
                }
                return true;
            });
        }
    }
}
