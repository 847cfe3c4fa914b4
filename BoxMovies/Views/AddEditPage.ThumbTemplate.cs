/*
 * Builds the per-item template for a thumbnail list. Each item becomes a grid that stacks an
 * image, a checkbox in the bottom-right corner and a centred spinner, all bound to properties of
 * the item. Taps on the image go to Frame_Tapped.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BoxMovies.Views
{
    public partial class AddEditPage : ContentPage
    {
        /// <summary>
        /// The factory lambda runs once per item, so each item gets its own controls and its own
        /// tap recognizer.
        /// </summary>
        DataTemplate CreateThumbTemplate()
        {
            return new DataTemplate(() =>
            {
                // A grid with no row or column definitions puts every child in one cell, so later
                // children draw over the thumbnail.
                var grid = new Grid();

                var thumb = new Image
                {
                    HeightRequest = 100,
                    Aspect = Aspect.AspectFill,
                    BackgroundColor = Color.FromRgb(207, 216, 225),
                    Margin = new Thickness(2, 0)
                };
                thumb.SetBinding(Image.SourceProperty, new Binding("ImgThumb", BindingMode.OneWay));
                thumb.SetBinding(Element.AutomationIdProperty, new Binding("Key", BindingMode.OneWay));
                // Width comes from each item while height stays at 100, and AspectFill crops the
                // image to fill that box.
                thumb.SetBinding(VisualElement.WidthRequestProperty, new Binding("Width", BindingMode.OneWay));
                var tap = new TapGestureRecognizer();
                tap.Tapped += Frame_Tapped;
                thumb.GestureRecognizers.Add(tap);
                grid.Children.Add(thumb);

                var check = new CheckBox
                {
                    Color = Color.FromRgb(217, 99, 71),
                    HorizontalOptions = LayoutOptions.End,
                    VerticalOptions = LayoutOptions.End,
                    Margin = new Thickness(0, 0, 5, 5)
                };
                // TwoWay, so ticking the box writes back to the item's Check.
                check.SetBinding(CheckBox.IsCheckedProperty, new Binding("Check", BindingMode.TwoWay));
                check.SetBinding(VisualElement.IsVisibleProperty, new Binding("CheckVisible", BindingMode.OneWay));
                grid.Children.Add(check);

                var loading = new ActivityIndicator
                {
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalOptions = LayoutOptions.Center
                };
                loading.SetBinding(ActivityIndicator.IsRunningProperty, new Binding("Load", BindingMode.OneWay));
                grid.Children.Add(loading);

                return grid;
            });
        }
    }
}
