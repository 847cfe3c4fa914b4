/*
 * Turns the platform file picker's callback into a Task. OpenFile shows the picker through
 * IOsAndroid and returns an unstarted task, which DataPicker.GetResult starts once it has stored
 * the path and stream.
 */
using System.Threading.Tasks;
using System.Runtime.CompilerServices;

using System.IO;
using Xamarin.Forms;



using Xamarin.Essentials;

namespace BoxMovies
{
    public class DataPicker : IData
    {
        public void GetResult(string path, Stream stream)
        {
            FilePicker.GetResult(path, stream);
        }
    }

    public static class FilePicker
    {
        static Stream PickedStream = null;


        static Task<(string filePath, string fileName, Stream stream)> task = null;

        public static Task<(string filePath, string fileName, Stream stream)> OpenFile(string mime)
        {
            DependencyService.Get<IOsAndroid>().OpenFilePicker(mime);

            task = new Task<(string filePath, string fileName, Stream stream)>(() =>
            {
                string fileName = System.IO.Path.GetFileName(FilePath);
                return (FilePath, fileName, PickedStream);
            });

            return task;
        }

        static string FilePath = "";
        public static void GetResult(string path, Stream sm)
        {
            FilePath = path;
            PickedStream = sm;
            // OpenFile must run first; because the task is a single static field, only one pick
            // can be pending, and a second GetResult for the same task throws.
            task.Start();
        }
    }
}
