namespace BoxMovies
{
    // What the Android head does for the shared pages.
    public interface IOsAndroid
    {
        bool GetPermissions();
        void OpenFilePicker(string mime);
        void ShowMessage(string text, int ms);
    }
}
