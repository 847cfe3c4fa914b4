using System.IO;

namespace BoxMovies
{
    // Takes the file the device's chooser hands back.
    public interface IData
    {
        void GetResult(string path, Stream stream);
    }
}
