using System;
using System.IO;
using Android.StandIn;
using BoxMovies.Droid;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BoxMovies.Tests
{
    // Each test starts the app on a clean stand-in phone: empty storage and default settings.
    public abstract class PhoneTest : IDisposable
    {
        protected static readonly string Root = Path.Combine(Path.GetTempPath(), "boxmovies-tests-" + Environment.ProcessId);
        protected static readonly string Bases;
        static readonly string SettingsFile;

        static PhoneTest()
        {
            Phone.Prepare(Root);
            Bases = Path.Combine(Android.OS.Environment.GetExternalStoragePublicDirectory(Android.OS.Environment.DirectoryDocuments).AbsolutePath, "BoxMovies");
            SettingsFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Settings.xml");
        }

        protected Phone phone;

        protected PhoneTest()
        {
            if (Directory.Exists(Bases)) Directory.Delete(Bases, true);
            // Every key written, so nothing a test before left in memory carries over.
            File.WriteAllText(SettingsFile, "<Settings><ActiveBasePath></ActiveBasePath><Sort>Name</Sort><SortASC_DESC>ASC</SortASC_DESC>" +
                "<CountAutoImage>3</CountAutoImage><loadAllActors>false</loadAllActors><loadAllActors_count>0</loadAllActors_count><ListBD /></Settings>");
            phone = Phone.Launch<MainActivity>();
        }

        protected string Do(params string[] lines)
        {
            var output = "";
            foreach (var line in lines) output += phone.Do(line);
            Assert.Null(phone.Crash);
            return output;
        }

        public void Dispose() => phone.Dispose();
    }
}
