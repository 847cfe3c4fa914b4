/*
 * Shows the active database file's name, its size and the free space on the device, and lets the
 * user compact the file with SQLite VACUUM. GetInfo fills the labels when the page is built and
 * hides the optimize button if space looks too small. ButtonOptimize_Clicked sets optimiseActive,
 * animates the panels and runs VACUUM on a worker task. The task then reports through
 * OptimizeError and OptimizeComplete, which update the UI on the main thread and clear the flag.
 */
using Android.OS;
using SQLite;
using System;
using System.IO;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BoxMovies.Settings
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SettingBasePage : ContentPage
    {

        /// <summary>
        /// While true, OnBackButtonPressed and Close_Tapped keep the page open; only
        /// OptimizeComplete resets it.
        /// </summary>
        bool optimiseActive;

        [Obsolete]
        public SettingBasePage()
        {
            InitializeComponent();
            NavigationPage.SetHasNavigationBar(this, false);
            OnBackButtonPressed();
            GetInfo();

        }

        [Obsolete]
        void GetInfo()
        {
            // With no base file, the labels keep their XAML values and the optimize button stays
            // visible.
            if (File.Exists(SettingApp.ActiveBasePath) == false) return;

            double baseLength = new FileInfo(SettingApp.ActiveBasePath).Length;
            lbNameBase.Text = Path.GetFileName(SettingApp.ActiveBasePath).Replace(".bm3", "");
            lbSizeBase.Text = Data.NumToStringFormat(baseLength);


            StatFs stat = new StatFs(Android.OS.Environment.DataDirectory.Path);
            long blockSize = stat.BlockSize;
            // The block count is cast to long so the product is 64-bit; for example 1,000,000
            // blocks of 4096 bytes is 4,096,000,000, beyond int range.
            double freeBytes = (long)stat.AvailableBlocks * blockSize;
            lbFreeSize.Text = Data.NumToStringFormat(freeBytes);


            // VACUUM writes a temporary copy of the database, so about twice its size must be
            // free; a 300 MB base with 500 MB free hides the button and shows the message.
            if (baseLength * 2 > freeBytes)
            {
                btnOptimize.IsVisible = false;
                slProcessEnd.IsVisible = true;
                lbInfoIcon.IsVisible = true;
                lbInfoEnd.Text = "В устройстве нет свободного места для оптимизации базы.";
            }

        }

        protected override bool OnBackButtonPressed()
        {
            // Returning true consumes the back press, so navigation is blocked while VACUUM runs.
            return optimiseActive || base.OnBackButtonPressed();
        }

        async void Close_Tapped(object sender, EventArgs e)
        {
            if (optimiseActive == false)
                await Navigation.PopModalAsync();
        }

        async void ButtonOptimize_Clicked(object sender, EventArgs e)
        {
            optimiseActive = true;
            await btnOptimize.FadeTo(0, 300);
            btnOptimize.IsVisible = false;

            gProcess.Opacity = 0;
            gProcess.IsVisible = true;
            await gProcess.FadeTo(1, 300);

            // The lambda runs off the UI thread, so it reaches controls only through the
            // BeginInvokeOnMainThread helpers.
            await Task.Factory.StartNew(() =>
            {
                using (var db = new SQLiteConnection(SettingApp.ActiveBasePath, true))
                {
                    try
                    {
                        db.Execute("VACUUM;");
                    }
                    catch (Exception ex)
                    {
                        // The error text is posted before OptimizeComplete, so the result panel
                        // appears with the message and the flag still clears.
                        OptimizeError(ex.Message);
                        OptimizeComplete();
                        return;
                    }
                }

                OptimizeComplete();
            });
        }

        void OptimizeComplete()
        {

            Device.BeginInvokeOnMainThread(async () =>
            {
                optimiseActive = false;
                await gProcess.FadeTo(0, 300);
                gProcess.IsVisible = false;
                slProcessEnd.Opacity = 0;
                slProcessEnd.IsVisible = true;
                await slProcessEnd.FadeTo(1, 300);

                // Re-reads the file length so the label shows the size after VACUUM.
                lbSizeBase.Text = Data.NumToStringFormat(new FileInfo(SettingApp.ActiveBasePath).Length);

            });

        }

        void OptimizeError(string error)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                lbInfoIcon.IsVisible = true;
                // Only an exception message exactly equal to "Full" selects the out-of-space text.
                if (error == "Full")
                    lbInfoEnd.Text = "В устройстве нет свободного места что бы оптимизировать базу :(";
                else
                    lbInfoEnd.Text = "Не удалось оптимизировать базу :(";
            });
        }

        async void btnClose_Clicked(object sender, EventArgs e)
        {
            // This handler closes the page without checking optimiseActive.
            await Navigation.PopModalAsync();
        }
    }
}
