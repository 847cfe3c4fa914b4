using System.Threading.Tasks;
using System.Runtime.CompilerServices;

using System.IO;
using Xamarin.Forms;



using Xamarin.Essentials;

namespace BoxMovies
{
    public class DataPicker : IData
    {
        public void GetResult(string path, Stream DataArray)
        {
            FilePicker.GetResult(path, DataArray);
        }
    }

    public static class FilePicker
    {
        static Stream DataArray = null;


        static Task<(string filePath, string fileName, Stream dataArray)> task = null;

        public static Task<(string filePath, string fileName, Stream dataArray)> OpenFile(string mime)
        {
            DependencyService.Get<IOsAndroid>().OpenFilePicker(mime);

            task = new Task<(string filePath, string fileName, Stream dataArray)>(() =>
            {
                string fileName = System.IO.Path.GetFileName(FilePath);
                return (FilePath, fileName, DataArray);
            });

            return task;
        }

        static string FilePath = "";
        public static void GetResult(string path, Stream sm)
        {
            FilePath = path;
            DataArray = sm;
            task.Start();
        }
    }
}
