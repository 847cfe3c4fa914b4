// The stand-in phone itself (no Android counterpart): it starts the app's activity on a main thread,
// shows what the app shows as lines of text and takes touches as lines (the device console), and it
// runs the app until it is idle after each touch. Tests drive it through the same API:
//   using var phone = Phone.Launch<MainActivity>();   // the app started and idle; phone.LastOutput
//   string shown = phone.Do("show");                  // one touch, what the screen printed meanwhile
using System;
using System.Collections.Generic;
using Stopwatch = System.Diagnostics.Stopwatch;
using System.Diagnostics.Tracing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;

namespace Android.StandIn
{
    // What the screen's renderer (the Xamarin.Forms platform) does with a touch line; runs on the main thread.
    public interface ITouchScreen
    {
        void Touch(string line);
    }

    public sealed class Phone : IDisposable
    {
        public const int ScreenWidth = 360;
        public const int ScreenHeight = 640;
        public const double Density = 3;

        static readonly object launchGate = new object();

        readonly object outputGate = new object();
        readonly object stepGate = new object();
        readonly StringBuilder step = new StringBuilder();
        readonly TextWriter echo;
        readonly List<Question> questions = new List<Question>();
        readonly HashSet<string> granted = new HashSet<string>
        {
            Manifest.Permission.ReadExternalStorage, Manifest.Permission.WriteExternalStorage, Manifest.Permission.Internet
        };
        readonly List<Func<bool>> busyChecks = new List<Func<bool>>();
        readonly Radio radio = new Radio();
        TextWriter savedOut;
        Looper looper;
        Activity activity;
        int poolBaseline;
        volatile bool closed;
        volatile bool swipedAway;

        Phone(TextWriter echo)
        {
            this.echo = echo;
        }

        public static Phone Current { get; private set; }

        // The screen's renderer, set by the Xamarin.Forms platform when the app is loaded.
        public ITouchScreen Screen { get; set; }

        public Activity Activity => activity;

        public bool IsClosed => closed;

        // The exception the app crashed with, if it did.
        public Exception Crash { get; private set; }

        // What the start or the last Do printed.
        public string LastOutput { get; private set; } = "";

        // The longest a step waits for the app to settle.
        public TimeSpan StepLimit { get; set; } = TimeSpan.FromSeconds(60);

        // Makes the phone's folders under root (or under a per-user folder): external storage
        // (EXTERNAL_STORAGE), the data folder (ANDROID_DATA) and in it the app's folder (HOME) with its
        // private files (MyDocuments). EXTERNAL_STORAGE and ANDROID_DATA already set are kept unless
        // root is given.
        public static void Prepare(string root = null, string package = "com.boxmovies.droid")
        {
            bool force = root != null;
            root = root ?? Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData, System.Environment.SpecialFolderOption.Create), "BoxMoviesPhone");
            string Set(string variable, string value)
            {
                var old = System.Environment.GetEnvironmentVariable(variable);
                if (force || string.IsNullOrEmpty(old)) System.Environment.SetEnvironmentVariable(variable, old = value);
                return old;
            }
            Directory.CreateDirectory(Set("EXTERNAL_STORAGE", Path.Combine(root, "sdcard")));
            var data = Set("ANDROID_DATA", Path.Combine(root, "data"));
            // The app's own folder is its home; its private files folder is what .NET calls MyDocuments
            // there (as Xamarin.Android does), so Settings.xml lands inside the phone.
            var app = Path.Combine(data, "data", package);
            var files = Path.Combine(app, "files");
            Directory.CreateDirectory(files);
            System.Environment.SetEnvironmentVariable("HOME", app);
            System.Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", files);
        }

        public static Phone Launch<TActivity>(TextWriter echo = null) where TActivity : Activity, new() => Launch(typeof(TActivity), echo);

        // Starts the activity (its OnCreate, OnStart, OnResume) and runs the app until idle.
        // echo, when given, gets every line as it is shown (the console); otherwise lines are only collected.
        public static Phone Launch(Type activityType, TextWriter echo = null)
        {
            lock (launchGate)
            {
                if (Current != null && !Current.closed) throw new InvalidOperationException("The phone is already running an app");
                Current?.Close();
                System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
                var phone = new Phone(echo);
                Current = phone;
                // The thread-pool work that is not the app's: the least seen over a few samples.
                int least = int.MaxValue;
                for (int i = 0; i < 5; i++, Thread.Sleep(2)) least = Math.Min(least, BusyWorkers());
                phone.poolBaseline = Math.Max(0, least - (Thread.CurrentThread.IsThreadPoolThread ? 1 : 0));
                phone.savedOut = Console.Out;
                Console.SetOut(new ScreenWriter(phone));
                phone.Step(() =>
                {
                    phone.looper = Looper.StartMain(() =>
                    {
                        phone.activity = (Activity)Activator.CreateInstance(activityType);
                        Application.Context = phone.activity.ApplicationContext;
                        phone.activity.PerformCreate(null);
                        phone.activity.PerformStart();
                        phone.activity.PerformResume();
                    }, phone.OnCrash);
                });
                return phone;
            }
        }

        // The console: each input line is a touch, the app runs until idle before the next is read;
        // end of input closes the app.
        public static void RunConsole(Type activityType, TextReader input, TextWriter output)
        {
            using (var phone = Launch(activityType, output))
            {
                string line;
                while (!phone.closed && (line = input.ReadLine()) != null)
                    phone.Do(line);
            }
        }

        // One touch line (or the answer to a dialog or chooser on screen); returns what was shown meanwhile.
        public string Do(string line)
        {
            line = line ?? "";
            if (closed) return LastOutput = "CLOSED\n";
            return Step(() =>
            {
                Question question;
                lock (questions) question = questions.FirstOrDefault();
                var text = line.Trim();
                if (question != null)
                {
                    Post(() =>
                    {
                        if (question.Answer(line))
                            lock (questions) questions.Remove(question);
                    });
                }
                else if (text.Length == 0)
                {
                }
                else if (text == "wait" || text.StartsWith("wait "))
                {
                    if (!double.TryParse(text.Substring(4).Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var seconds))
                        seconds = 1;
                    var until = DateTime.UtcNow.AddSeconds(seconds);
                    while (DateTime.UtcNow < until && !closed) Thread.Sleep(10);
                }
                else if (text == "back")
                {
                    Post(() => activity.OnBackPressed());
                }
                else
                {
                    Post(() =>
                    {
                        if (Screen == null) Print("Nothing on screen");
                        else Screen.Touch(text);
                    });
                }
            });
        }

        // Closes the app as the system does when it is swiped away: pause, stop, destroy.
        public void Close()
        {
            if (!closed && looper != null)
            {
                swipedAway = true;
                Step(() => Post(() =>
                {
                    if (!activity.IsFinishing) activity.Finish();
                }));
            }
            closed = true;
            looper?.Quit();
            radio.Dispose();
            lock (launchGate)
            {
                if (savedOut != null) Console.SetOut(savedOut);
                savedOut = null;
                if (Current == this) Current = null;
            }
        }

        public void Dispose() => Close();

        // A line on the screen.
        public void Print(string line)
        {
            lock (outputGate)
            {
                step.Append(line).Append('\n');
                echo?.WriteLine(line);
                echo?.Flush();
            }
        }

        // Shows a question (a dialog, the chooser) whose answer is the next input line; answer returns
        // false when the line does not answer it, and it stays. Called on the main thread.
        public void Ask(string prompt, Func<string, bool> answer)
        {
            Print(prompt);
            lock (questions) questions.Add(new Question(answer));
        }

        // The app is not idle while check returns true (e.g. an animation is running).
        public void AddBusyCheck(Func<bool> check)
        {
            lock (busyChecks) busyChecks.Add(check);
        }

        public void Post(Action action) => new Handler(looper).Post(action);

        // Runs read on the main thread (where the app's objects live) and returns its result, e.g. for a
        // test to look at the pages: phone.Invoke(() => Application.Current.MainPage).
        public T Invoke<T>(Func<T> read)
        {
            if (Looper.MyLooper() == looper) return read();
            T result = default;
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                Post(() =>
                {
                    try { result = read(); }
                    catch (Exception ex) { error = ex; }
                    finally { done.Set(); }
                });
                if (!done.Wait(StepLimit)) throw new TimeoutException("The main thread did not answer");
            }
            if (error != null) throw new InvalidOperationException(error.Message, error);
            return result;
        }

        public void Invoke(Action action) => Invoke(() => { action(); return true; });

        public bool IsGranted(string permission)
        {
            lock (granted) return granted.Contains(permission);
        }

        public void Grant(string permission, bool grant = true)
        {
            lock (granted)
            {
                if (grant) granted.Add(permission);
                else granted.Remove(permission);
            }
        }

        internal void StartActivityForResult(Activity caller, Intent intent, int requestCode)
        {
            var target = intent.Action == Intent.ActionChooser ? intent.GetIntentExtra(Intent.ExtraIntent) : intent;
            if (target == null || (target.Action != Intent.ActionGetContent && target.Action != Intent.ActionOpenDocument))
                throw new ActivityNotFoundException("No Activity found to handle " + intent.Action);
            caller.PerformPause();
            caller.PerformStop();
            Ask("CHOOSE FILE (" + (target.Type ?? "*/*") + ")", line =>
            {
                var path = line.Trim();
                Intent data = null;
                if (path.Length > 0)
                {
                    if (path.StartsWith("~/")) path = Path.Combine(System.Environment.GetEnvironmentVariable("USERPROFILE") ?? HomeOfUser(), path.Substring(2));
                    if (File.Exists(path)) data = new Intent().SetData(ContentResolver.Instance.Publish(path));
                    else if (path != "back")
                    {
                        Print("NO FILE: " + path);
                        return false;
                    }
                }
                Post(() =>
                {
                    caller.PerformStart();
                    caller.PerformActivityResult(requestCode, data == null ? Result.Canceled : Result.Ok, data);
                    caller.PerformResume();
                });
                return true;
            });
        }

        internal void RequestPermissions(Activity caller, string[] permissions, int requestCode)
        {
            void Answer()
            {
                var results = permissions.Select(p => IsGranted(p) ? Permission.Granted : Permission.Denied).ToArray();
                Post(() => caller.PerformRequestPermissionsResult(requestCode, permissions, results));
            }
            var missing = permissions.Where(p => !IsGranted(p)).ToList();
            if (missing.Count == 0)
            {
                Answer();
                return;
            }
            Ask("PERMISSION " + string.Join(" ", missing) + " [Allow] [Deny]", line =>
            {
                var text = line.Trim();
                if (text == "Allow") missing.ForEach(p => Grant(p));
                else if (text != "Deny" && text != "back")
                {
                    Print("No such button: " + text);
                    return false;
                }
                Answer();
                return true;
            });
        }

        internal void ActivityFinished(Activity finished)
        {
            if (finished != activity) return;
            bool closing = swipedAway;
            Post(() =>
            {
                activity.PerformPause();
                activity.PerformStop();
                activity.PerformDestroy();
                if (!closing) Print("CLOSED");
                closed = true;
                looper.Quit();
            });
        }

        void OnCrash(Exception ex)
        {
            Crash = ex;
            closed = true;
            Print("CRASH: " + ex.GetType().FullName + ": " + ex.Message);
            savedOut?.WriteLine(ex);
            savedOut?.Flush();
        }

        // Runs a step and then the app until it is idle; returns what was printed meanwhile.
        string Step(Action action)
        {
            lock (stepGate)
                return StepCore(action);
        }

        string StepCore(Action action)
        {
            lock (outputGate) step.Clear();
            action();
            WaitIdle();
            lock (outputGate)
            {
                LastOutput = step.ToString();
                step.Clear();
            }
            return LastOutput;
        }

        // Idle: no main-thread work running or due, no busy checks (animations), no thread-pool work
        // beyond the caller, no web request in flight, and all of it for a short quiet period.
        void WaitIdle()
        {
            const int quietMillis = 60;
            var watch = Stopwatch.StartNew();
            long quietSince = -1;
            int baseline = poolBaseline + (Thread.CurrentThread.IsThreadPoolThread ? 1 : 0);
            long work = -1;
            while (!closed && looper != null && !looper.IsQuit)
            {
                // Timers coming due (a ticking clock) are run but do not keep the app from settling.
                bool busy = looper.WorkCount != work || radio.InFlight > 0 || BusyWorkers() > baseline || ThreadPool.PendingWorkItemCount > 0;
                if (!busy)
                    lock (busyChecks) busy = busyChecks.Any(check => check());
                work = looper.WorkCount;
                long now = watch.ElapsedMilliseconds;
                if (busy) quietSince = now;
                else if (now - quietSince >= quietMillis && !looper.IsBusy) return;
                if (watch.Elapsed > StepLimit)
                {
                    Print("(still busy after " + (int)StepLimit.TotalSeconds + " s)");
                    return;
                }
                Thread.Sleep(2);
            }
            // A closing app finishes what it had started.
            Thread.Sleep(20);
        }

        static int BusyWorkers()
        {
            ThreadPool.GetMaxThreads(out int max, out _);
            ThreadPool.GetAvailableThreads(out int available, out _);
            return max - available;
        }

        static string HomeOfUser() => System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile);

        sealed class Question
        {
            readonly Func<string, bool> answer;

            public Question(Func<string, bool> answer)
            {
                this.answer = answer;
            }

            public bool Answer(string line) => answer(line);
        }

        // Counts the web requests in flight (HttpClient, and HttpWebRequest/WebClient over it).
        sealed class Radio : EventListener
        {
            int inFlight;

            public int InFlight => Volatile.Read(ref inFlight);

            protected override void OnEventSourceCreated(EventSource source)
            {
                if (source.Name == "System.Net.Http") EnableEvents(source, EventLevel.Informational);
            }

            protected override void OnEventWritten(EventWrittenEventArgs e)
            {
                if (e.EventName == "RequestStart") Interlocked.Increment(ref inFlight);
                else if (e.EventName == "RequestStop") Interlocked.Decrement(ref inFlight);
            }
        }

        // Console output of the app (and of the stand-ins, e.g. the Launcher) goes to the screen.
        sealed class ScreenWriter : TextWriter
        {
            readonly Phone phone;
            readonly StringBuilder line = new StringBuilder();

            public ScreenWriter(Phone phone)
            {
                this.phone = phone;
            }

            public override Encoding Encoding => Encoding.UTF8;

            public override void Write(char value)
            {
                lock (line)
                {
                    if (value == '\n')
                    {
                        phone.Print(line.ToString().TrimEnd('\r'));
                        line.Clear();
                    }
                    else line.Append(value);
                }
            }
        }
    }
}

namespace Android.Content
{
    public class ActivityNotFoundException : Exception
    {
        public ActivityNotFoundException(string message) : base(message)
        {
        }
    }
}
