/*
 * Defines row types for a series list and a strip of movie frames, and builds the template that
 * renders each Frame as a tappable image. The image's source, automation id and width are bound
 * one-way from the Frame's properties, and each tap goes to Frame_Tapped.
 */
using Xamarin.Forms;

namespace BoxMovies.Views

{
    public partial class InfoFilmPage : ContentPage

    {
        //Задаем список отображения серий
        private class SeriesItem
        {
            public string Name { get; set; }
        }

        // Элемент списка кадров фильма
        private class Frame
        {
            public double Width { get; set; }
            /// <summary>
            /// Key reaches the view only as the image's AutomationId, via the template binding.
            /// </summary>
            public string Key { get; set; }

            public ImageSource ImgThumb { get; set; }
        }

        // Шаблон отображения кадров фильма
        private DataTemplate CreateImagesTemplate()
        {
            return new DataTemplate(() =>
            {
                Image image = new Image();
                image.SetBinding(Image.SourceProperty, new Binding("ImgThumb", BindingMode.OneWay));
                image.SetBinding(Element.AutomationIdProperty, new Binding("Key", BindingMode.OneWay));
                image.SetBinding(VisualElement.WidthRequestProperty, new Binding("Width", BindingMode.OneWay));
                // Height is fixed while width comes from each item, so AspectFill crops the
                // picture to fill that box.
                image.HeightRequest = 100;
                image.Aspect = Aspect.AspectFill;

                // Клик по картинке раскрывает фото
                var gesture = new TapGestureRecognizer();
                // Every templated image gets its own recognizer, all sharing one handler.
                gesture.Tapped += Frame_Tapped;
                image.GestureRecognizers.Add(gesture);

                return image;
            });
        }
    }
}
