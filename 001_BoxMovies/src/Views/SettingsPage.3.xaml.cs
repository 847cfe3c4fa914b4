using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BoxMovies.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SettingsPage : ContentPage
    {
        public SettingsPage()
        {
            // Builds the compiled markup layout; named elements exist only afterwards.
            InitializeComponent();
        }
    }
}
