/*
 * Holds the row models nested in DetailPage and builds the view that draws one film row. Film
 * raises PropertyChanged from the Name, AltName, Info, NumFilm, Rating and Cover setters, and only
 * when the value changes. The template binds one way to Cover, Name, AltName and Info, so a cell
 * already on screen refreshes when those change. Film's other properties and the WordData,
 * ActorsData and LinkData classes are plain holders that raise nothing.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BoxMovies.Views
{
    public partial class DetailPage : ContentPage
    {
        public class Film : INotifyPropertyChanged
        {
            string name, altName, info, rating;
            /// <summary>
            /// Writing this public field directly skips the PropertyChanged event that the NumFilm
            /// setter raises.
            /// </summary>
            public string numFilm;
            ImageSource cover;

            public int Id { get; set; }
            public string Name
            {
                get { return name; }
                set
                {
                    // The inequality check means assigning the same text again raises nothing:
                    // setting Name to "A" twice fires one event, not two.
                    if (name != value)
                    {
                        name = value;
                        OnPropertyChanged("Name");
                    }
                }
            }

            public string AltName
            {
                get { return altName; }
                set
                {
                    if (altName != value)
                    {
                        altName = value;
                        OnPropertyChanged("AltName");
                    }
                }
            }

            public string Info
            {
                get { return info; }
                set
                {
                    if (info != value)
                    {
                        info = value;
                        OnPropertyChanged("Info");
                    }
                }
            }

            public string Year { get; set; }

            public DateTime DateAdd { get; set; }

            public DateTime DateFile { get; set; }

            public string IMDb { get; set; }

            public string KinopoiskRating { get; set; }

            public string LinkFilm { get; set; }

            public string pathFilm { get; set; }

            public string Resolution { get; set; }

            public string VideoQuality { get; set; }

            public string Located { get; set; }

            public string Series { get; set; }

            public string NumFilm
            {
                get { return numFilm; }
                set
                {
                    if (numFilm != value)
                    {
                        numFilm = value;
                        OnPropertyChanged("NumFilm");
                    }
                }
            }

            /// <summary>
            /// Fav, View and the other auto-properties raise no change event, so a view bound to
            /// them would not update after they are reassigned.
            /// </summary>
            public bool Fav { get; set; }

            public bool View { get; set; }

            public string Rating
            {
                get { return rating; }
                set
                {
                    if (rating != value)
                    {
                        rating = value;
                        OnPropertyChanged("Rating");
                    }
                }
            }

            public ImageSource Cover
            {
                get { return cover; }
                set
                {
                    if (cover != value)
                    {
                        cover = value;
                        OnPropertyChanged("Cover");
                    }
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;
            /// <summary>
            /// Each setter passes its property name explicitly. A call with no argument from inside
            /// a property receives that property's name through CallerMemberName. With no
            /// subscribers, the null-conditional invoke does nothing.
            /// </summary>
            public void OnPropertyChanged([CallerMemberName] string prop = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
            }
        }

        public class WordData
        {
            public int id { get; set; }
            public string Name { get; set; }
        }

        public class ActorsData
        {
            public int id { get; set; }
            public string Name { get; set; }
            public bool Unknown { get; set; }
        }

        public class LinkData
        {
            public int id { get; set; }
            public int FilmID { get; set; }
        }

        /// <summary>
        /// The factory lambda runs once for each cell the list creates, so every cell gets its own
        /// views and bindings. Those bindings resolve against the cell's BindingContext, which the
        /// list sets to its Film item.
        /// </summary>
        private static DataTemplate CreateFilmTemplate()
        {
            return new DataTemplate(() =>
            {
                // A fixed 45 by 63 box with AspectFill scales the cover to fill the box and crops
                // any overflow, so rows keep a uniform height whatever the image shape.
                var imageCover = new Image
                {
                    HeightRequest = 63,
                    WidthRequest = 45,
                    Margin = new Thickness(0, 1, 0, 0),
                    Aspect = Aspect.AspectFill
                };
                imageCover.SetBinding(Image.SourceProperty, new Binding("Cover", BindingMode.OneWay));

                var labelName = new Label
                {
                    LineBreakMode = LineBreakMode.NoWrap,
                    FontSize = 15,
                    FontAttributes = FontAttributes.Bold
                };
                labelName.SetBinding(Label.TextProperty, new Binding("Name", BindingMode.OneWay));

                // The negative top margin pulls the alternate name 2 units up, tucking it under
                // the bold title.
                var labelAltName = new Label
                {
                    LineBreakMode = LineBreakMode.NoWrap,
                    FontSize = 14,
                    Margin = new Thickness(0, -2, 0, 0)
                };
                labelAltName.SetBinding(Label.TextProperty, new Binding("AltName", BindingMode.OneWay));

                // Info uses TailTruncation so long text ends with an ellipsis, while the two name
                // labels use NoWrap and are cut off at the edge.
                var labelInfo = new Label
                {
                    LineBreakMode = LineBreakMode.TailTruncation,
                    FontAttributes = FontAttributes.Italic,
                    FontSize = 10
                };
                labelInfo.SetBinding(Label.TextProperty, new Binding("Info", BindingMode.OneWay));

                // Spacing 0 stacks the three labels tightly, and the 6-unit left margin keeps the
                // text clear of the cover.
                var stackText = new StackLayout
                {
                    Margin = new Thickness(6, 0, 0, 0),
                    Spacing = 0,
                    VerticalOptions = LayoutOptions.Center,
                    Children = { labelName, labelAltName, labelInfo }
                };

                // The horizontal orientation places the cover first and the text column to its
                // right, with 3 units of padding on the left and right.
                var stackCell = new StackLayout
                {
                    Padding = new Thickness(3, 0),
                    Orientation = StackOrientation.Horizontal,
                    VerticalOptions = LayoutOptions.StartAndExpand,
                    Spacing = 0,
                    Children = { imageCover, stackText }
                };

                // The layout is wrapped in a ViewCell because a list's item template must produce
                // a cell.
                return new ViewCell { View = stackCell };
            });
        }
    }
}
