/*
 * Builds the shared application and starts it on MainPage.
 */
using Xamarin.Forms;

namespace BoxMovies
{
    public partial class App : Application
    {
        public App()
        {
            InitializeComponent();

            MainPage = new MainPage();
        }
    }
}
