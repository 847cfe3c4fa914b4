/*
 * Builds the app's root master-detail page and creates new movie database files. The constructor
 * stores the page in a static field, registers a service, sets a certificate check, loads settings
 * and then builds the master and detail pages. CreateBase checks permissions and prompts for a
 * name. It refuses empty or already-used names, then creates the .bm3 file under the local path,
 * saves it as the active base and refreshes the film list.
 */
using BoxMovies.Views;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.StyleSheets;
using System.Net.Http;
using System.Net.Http.Headers;
using System.IO;
using System;
using Xamarin.Forms.Xaml;
using Environment = Android.OS.Environment;
using System.Threading.Tasks;



namespace BoxMovies
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MainPage : MasterDetailPage
    {
        /// <summary>
        /// Set by the constructor to the most recently created page; null until one is built.
        /// </summary>
        public static MainPage Instance;
        public MainPage()
        {
            InitializeComponent();
            Instance = this;
            DependencyService.Register<DataPicker>();

            try
            {
                // Accepts a server certificate only when it has no SSL policy errors; any
                // exception from this assignment is dropped by the empty catch.
                System.Net.ServicePointManager.ServerCertificateValidationCallback = ((sender, certificate, chain, errors) => { return errors == System.Net.Security.SslPolicyErrors.None; });

            }
            catch
            {

            }
            

            SettingApp.Read();

            Master = new MasterPage();
            Detail = new NavigationPage(new DetailPage());


        }





        public async Task CreateBase()
        {
            // Without permissions the method returns silently, with no prompt or message.
            if (!DependencyService.Get<IOsAndroid>().GetPermissions())
            {
                return;
            }


            (Application.Current.MainPage as MasterDetailPage).IsPresented = false;


            // Creating the folder first keeps the later Directory.GetFiles call from throwing on a
            // missing directory.
            if (!Directory.Exists(SettingApp.localPath))
            {
                Directory.CreateDirectory(SettingApp.localPath);
            }



            var response = await Application.Current.MainPage.DisplayPromptAsync("Создание базы", "Укажите название базы", "Создать", "Отмена");
            // A null response means the user cancelled the prompt, so nothing is created.
            if (response != null)
            {
                if (response.Length == 0)
                {
                    await DisplayAlert("Ошибка", "Нужно дать название базе!", "OK");
                    return;
                }


                // For example, the name films gives localPath/films.bm3.
                string namePath = Path.Combine(SettingApp.localPath, response + ".bm3");



                // Case-insensitive match against full paths, as the device's storage ignores case:
                // "films" and "Films" name the same file.
                if (Directory.GetFiles(SettingApp.localPath).FirstOrDefault(i => string.Equals(i, namePath, StringComparison.OrdinalIgnoreCase)) != null)
                {
                    await DisplayAlert("Ошибка", "База с таким названием уже есть, укажите другое.", "OK");
                    return;
                }
                else
                {
                    // The file is created before it is made active and saved, and only then is the
                    // film list refreshed.
                    Base.Create(namePath);
                    SettingApp.ActiveBasePath = namePath;
                    SettingApp.Save();

                    DetailPage.Instance.ShowListFilms();
                }


            }




        }
    }
}
