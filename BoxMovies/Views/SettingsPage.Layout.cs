/*
 * Builds the settings page in code: a header with a settings icon, a centered title and a close
 * icon that calls Close_Tapped, above a scrollable list of eight menu rows built by
 * CreateMenuItem. Each row gets its own icon glyph, color, texts and tap handler. The "MainColor"
 * and "FontAwesomeSolid" application resources must be defined before InitializeComponent runs,
 * since the header color and every icon read them.
 */
using System;
using System.Net.Http;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BoxMovies.Views
{
    public partial class SettingsPage : ContentPage
    {
        bool LocationLoader = false, IdLoader = false;
        /// <summary>
        /// The root grid's first row sizes to the header and the second, star-sized row gives the
        /// rest of the page to the scroll view.
        /// </summary>
        private void InitializeComponent()
        {
            BackgroundColor = Color.White;

            var root = new Grid { RowSpacing = 0 };
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition());

            var header = new Grid
            {
                Padding = new Thickness(5),
                BackgroundColor = (Color)Application.Current.Resources["MainColor"]
            };
            Grid.SetRow(header, 0);
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            header.ColumnDefinitions.Add(new ColumnDefinition());
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var settingsIcon = new Label
            {
                Text = "\uF013",
                FontSize = 20,
                FontFamily = IconFont,
                TextColor = Color.White,
                Padding = new Thickness(10, 5)
            };
            Grid.SetColumn(settingsIcon, 0);
            header.Children.Add(settingsIcon);

            var titleLabel = new Label
            {
                Text = "Настройки",
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                TextColor = Color.White,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalOptions = LayoutOptions.Center,
                HorizontalTextAlignment = TextAlignment.Center
            };
            Grid.SetColumn(titleLabel, 1);
            header.Children.Add(titleLabel);

            var closeIcon = new Label
            {
                Text = "\uF00D",
                FontSize = 20,
                FontFamily = IconFont,
                TextColor = Color.White,
                Padding = new Thickness(10, 5)
            };
            Grid.SetColumn(closeIcon, 2);
            var closeTap = new TapGestureRecognizer();
            closeTap.Tapped += Close_Tapped;
            closeIcon.GestureRecognizers.Add(closeTap);
            header.Children.Add(closeIcon);

            root.Children.Add(header);

            var scroll = new ScrollView();
            Grid.SetRow(scroll, 1);

            var items = new StackLayout
            {
                Margin = new Thickness(0, 5),
                Spacing = 0
            };
            items.Children.Add(CreateMenuItem("\uF1C0", Color.FromHex("#5F14AC"), "База", "Оптимизация базы фильмов", Base_Tapped));
            items.Children.Add(CreateMenuItem("\uF56D", Color.FromHex("#3BB215"), "Загрузка данных", "Получение информации о фильмах с сайтов", Load_Tapped));
            items.Children.Add(CreateMenuItem("\uF7A2", Color.FromHex("#1465AC"), "Страны", "Редактировать страны", Country_Tapped));
            items.Children.Add(CreateMenuItem("\uF630", Color.FromHex("#CC4D08"), "Жанры", "Редактировать жанры", Genres_Tapped));
            items.Children.Add(CreateMenuItem("\uF03D", Color.FromHex("#393E3E"), "Режиссёры", "Редактировать режиссёров", Directed_Tapped));
            items.Children.Add(CreateMenuItem("\uF500", Color.FromHex("#0877D3"), "Актеры", "Редактировать актеров", Actors_Tapped));
            items.Children.Add(CreateMenuItem("\uF02C", Color.FromHex("#F9A10B"), "Теги", "Редактировать теги", Tags_Tapped));
            items.Children.Add(CreateMenuItem("\uF3C5", Color.FromHex("#31A9C4"), "Расположение фильмов", "Редактировать расположение фильмов", Located_Tapped));

            scroll.Content = items;
            root.Children.Add(scroll);

            Content = root;
        }

        /// <summary>
        /// Read from the resources on each access instead of being cached.
        /// </summary>
        private static string IconFont => (string)Application.Current.Resources["FontAwesomeSolid"];

        private static Grid CreateMenuItem(string icon, Color iconColor, string title, string description, EventHandler tapped)
        {
            var item = new Grid { RowSpacing = 0 };
            // A fixed 40-unit column holds the icon; the star column takes the remaining width for
            // the texts.
            item.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });
            item.ColumnDefinitions.Add(new ColumnDefinition());
            item.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            item.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            item.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // The invisible box is added first and spans the whole row, so it sits beneath the
            // labels and catches taps anywhere in the row; the labels and separator set
            // InputTransparent so taps pass through to it.
            var touchArea = new BoxView
            {
                Opacity = 0,
                Color = Color.FromHex("#F1F1F0")
            };
            Grid.SetRowSpan(touchArea, 3);
            Grid.SetColumnSpan(touchArea, 2);
            var tap = new TapGestureRecognizer();
            tap.Tapped += tapped;
            touchArea.GestureRecognizers.Add(tap);
            item.Children.Add(touchArea);

            var iconLabel = new Label
            {
                Text = icon,
                Opacity = 0.8,
                Margin = new Thickness(5, 0, 0, 0),
                InputTransparent = true,
                TextColor = iconColor,
                FontSize = 24,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
                FontFamily = IconFont
            };
            Grid.SetColumn(iconLabel, 0);
            Grid.SetRowSpan(iconLabel, 3);
            item.Children.Add(iconLabel);

            var titleLabel = new Label
            {
                Text = title,
                Margin = new Thickness(0, 5, 5, 0),
                InputTransparent = true,
                FontAttributes = FontAttributes.Bold,
                FontSize = 15
            };
            Grid.SetColumn(titleLabel, 1);
            Grid.SetRow(titleLabel, 0);
            item.Children.Add(titleLabel);

            // TailTruncation keeps a long description from wrapping by cutting it with an
            // ellipsis.
            var descriptionLabel = new Label
            {
                Text = description,
                FontSize = 11,
                Margin = new Thickness(0, 0, 5, 5),
                InputTransparent = true,
                FontAttributes = FontAttributes.Italic,
                LineBreakMode = LineBreakMode.TailTruncation
            };
            Grid.SetColumn(descriptionLabel, 1);
            Grid.SetRow(descriptionLabel, 1);
            item.Children.Add(descriptionLabel);

            var separator = new BoxView
            {
                HeightRequest = 1,
                InputTransparent = true,
                Color = Color.FromHex("#AEC4DC"),
                Margin = new Thickness(0, 4, 5, 0)
            };
            // Placed only in the text column, so the separator line starts after the icon column.
            Grid.SetColumn(separator, 1);
            Grid.SetRow(separator, 2);
            item.Children.Add(separator);

            return item;
        }
    }
}
