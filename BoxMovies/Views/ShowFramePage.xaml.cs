/*
 * Shows a set of images, given as byte arrays keyed by name, in a modal full-screen view that
 * opens at the chosen key. The constructor hides the navigation bar, dims the backdrop and starts
 * Show, which fills a shared collection with one image source per entry, jumps to the chosen key's
 * index, then grows and fades the view in. Tapping the cover plays the reverse animation before
 * popping the page.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BoxMovies.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ShowFramePage : ContentPage
    {
        public ShowFramePage(Dictionary<string, byte[]> dict, string key)
        {
            InitializeComponent();

            NavigationPage.SetHasNavigationBar(this, false);
            gridPreview.BackgroundColor = Color.FromRgba(0, 0, 0, 0.8);
            Show(dict, key);
        }

        async void CoverClose_Tapped(object sender, EventArgs e)
        {
            // Both animations finish before the pop, which is not animated because the view is
            // already faded out.
            await Task.WhenAll(
                    cvImages.ScaleTo(0.1, 300, Easing.CubicIn),
                    gridPreview.FadeTo(0, 300)
                    );
            await Navigation.PopModalAsync(false);
        }

        class Frame
        {
            public string Key { get; set; }
            public ImageSource ImgThumb { get; set; }
        }
        /// <summary>
        /// Static, so every page instance shares it and each Show replaces it.
        /// </summary>
        static ObservableCollection<Frame> frame { get; set; }

        async void Show(Dictionary<string, byte[]> dict, string key)
        {
            // Keys and the loop below enumerate the unmodified dictionary in the same order, so
            // this index matches the frame's position; a missing key gives -1.
            int position = Array.IndexOf(dict.Keys.ToArray(), key);

            // Starting hidden at 10% scale lets the final animation grow and fade in from there.
            gridPreview.Opacity = 0;

            cvImages.Scale = 0.1;
            frame = new ObservableCollection<Frame>();
            cvImages.BindingContext = frame;

            foreach (var item in dict)
            {
                Frame f = new Frame();
                f.Key = item.Key;
                // The lambda opens a fresh stream over the bytes each time the image loads.
                f.ImgThumb = ImageSource.FromStream(() => new MemoryStream(item.Value));
                frame.Add(f);
            }

            Device.BeginInvokeOnMainThread(() =>
            {
                cvImages.Position = position;
            });

            await Task.WhenAll(
            cvImages.ScaleTo(1.0, 300, Easing.CubicIn),
            gridPreview.FadeTo(1, 300)
            );
        }
    }
}
