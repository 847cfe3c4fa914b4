/*
 * Reacts to user actions on the film details page. It opens frame images full screen, toggles the
 * viewed and favourite flags, sets a personal rating with a slider that hides itself on a timer,
 * opens the trailer and site links, expands long text, and filters the film list by a chosen
 * attribute. Viewed, favourite and rating changes are written to the SQLite row found by
 * Data.SelectFilmID. They are then copied into the matching items of DetailPage.films and
 * DetailPage.filteredFilms, so the list shows them without a reload. Filter choices go to
 * DetailPage.Instance.FilterSelect, and then this modal page closes.
 */
using Xamarin.Forms;
using SQLite;
using System.Linq;
using System;
using System.Collections.Generic;
using Xamarin.Essentials;

namespace BoxMovies.Views
{
    public partial class InfoFilmPage : ContentPage
    {
        #region Переключение фреймов
        /// <summary>
        /// The tapped image's AutomationId is the key into framesDict. An image with an empty id
        /// opens nothing; otherwise ShowFramePage opens at that frame without animation.
        /// </summary>
        private async void Cover_Tapped(object sender, EventArgs e)
        {
            string skey = (sender as Image).AutomationId;
            if (!string.IsNullOrEmpty(skey))
            {
                await Navigation.PushModalAsync(new ShowFramePage(framesDict, skey), false);
            }
        }

        /// <summary>
        /// Same behaviour as Cover_Tapped, for the frame images.
        /// </summary>
        private async void Frame_Tapped(object sender, EventArgs e)
        {
            string skey = (sender as Image).AutomationId;
            if (!string.IsNullOrEmpty(skey))
            {
                await Navigation.PushModalAsync(new ShowFramePage(framesDict, skey), false);
            }
        }
        #endregion

        #region Просмотрен
        /// <summary>
        /// Sets the viewed icon to the highlight colour when the flag is true and back to the
        /// default colour when it is false.
        /// </summary>
        void StatusIconViewed(bool status)
        {
            if (status)
            {
                MyView.TextColor = Color.FromHex("#7AAF2D");
            }
            else
            {
                MyView.TextColor = Color.Default;
            }
        }

        private void View_Tapped(object sender, EventArgs e)
        {
            using (SQLiteConnection db = new SQLiteConnection(SettingApp.ActiveBasePath))
            {
                db.Execute("PRAGMA synchronous = NORMAL");
                var item = db.Table<Movies>().Where(v => v.id.Equals(Data.SelectFilmID)).FirstOrDefault();
                // The flag is flipped on the row read from the database, so the stored value is
                // what the lists and the icon are then set from.
                item.Viewed = !item.Viewed;

                db.Update(item);

                // Both lists are searched separately, and a film missing from either one is
                // skipped by the null check.
                DetailPage.Film c = DetailPage.films.FirstOrDefault(i => i.Id == Data.SelectFilmID);
                if (c != null)
                {
                    c.View = item.Viewed;
                }

                DetailPage.Film f = DetailPage.filteredFilms.FirstOrDefault(i => i.Id == Data.SelectFilmID);
                if (f != null)
                {
                    f.View = item.Viewed;
                }

                StatusIconViewed(item.Viewed);
            }
        }
        #endregion

        #region Избранное
        void StatusIconFav(bool status)
        {
            if (status)
            {
                MyFav.TextColor = Color.FromHex("#C13D31");
            }
            else
            {
                MyFav.TextColor = Color.Default;
            }
        }

        /// <summary>
        /// Works like View_Tapped, but toggles Favorites instead of Viewed.
        /// </summary>
        private void Fav_Tapped(object sender, EventArgs e)
        {
            using (SQLiteConnection db = new SQLiteConnection(SettingApp.ActiveBasePath))
            {
                db.Execute("PRAGMA synchronous = NORMAL");
                var item = db.Table<Movies>().Where(v => v.id.Equals(Data.SelectFilmID)).FirstOrDefault();
                item.Favorites = !item.Favorites;

                db.Update(item);

                DetailPage.Film c = DetailPage.films.FirstOrDefault(i => i.Id == Data.SelectFilmID);
                if (c != null)
                {
                    c.Fav = item.Favorites;
                }

                DetailPage.Film f = DetailPage.filteredFilms.FirstOrDefault(i => i.Id == Data.SelectFilmID);
                if (f != null)
                {
                    f.Fav = item.Favorites;
                }

                StatusIconFav(item.Favorites);
            }
        }
        #endregion

        #region Трейлер
        /// <summary>
        /// Nothing happens when no trailer address is known. The launch is started but not awaited.
        /// </summary>
        private void LinkTrailer_Tapped(object sender, EventArgs e)
        {
            if (!string.IsNullOrEmpty(urlTrailer))
            {
                Launcher.OpenAsync(new Uri(urlTrailer));
            }
        }
        #endregion

        #region Сайты КиноПоиск и IMDB
        /// <summary>
        /// The label's AutomationId picks the site, and any id other than the two below does
        /// nothing. The placeholder title shown when data is missing becomes an empty search term.
        /// </summary>
        private void GetUrlSite_Tapped(object sender, EventArgs e)
        {
            string skey = (sender as Label).AutomationId;
            string nameFilm = txtName.Text;
            if (nameFilm == "Нет данных") nameFilm = "";

            // КиноПоиск
            if (skey == "urlFilmToK")
            {
                // A stored link is used only if it contains the site's domain. Otherwise a search
                // opens with the escaped title; for example, Star Wars becomes
                // kp_query=Star%20Wars.
                if (!string.IsNullOrEmpty(urlFilmToK) && urlFilmToK.Contains("kinopoisk.ru"))
                {
                    Launcher.OpenAsync(new Uri(urlFilmToK));
                }
                else
                {
                    // Переход на сайт КиноПоиск с названием фильма
                    Launcher.OpenAsync(new Uri("https://www.kinopoisk.ru/index.php?kp_query=" + Uri.EscapeDataString(nameFilm)));
                }
            }

            // IMDB
            if (skey == "urlFilmToI")
            {
                if (!string.IsNullOrEmpty(urlFilmToI) && urlFilmToI.Contains("imdb.com"))
                {
                    // The desktop IMDb address is turned into the mobile one, for example
                    // www.imdb.com/title/... becomes m.imdb.com/title/....
                    Launcher.OpenAsync(new Uri(urlFilmToI.Replace("www.imdb.com", "imdb.com").Replace("imdb.com", "m.imdb.com")));
                }
                else
                {
                    // Переход на сайт IMDB с названием фильма
                    Launcher.OpenAsync(new Uri("https://m.imdb.com/find?q=" + Uri.EscapeDataString(nameFilm)));
                }
            }
        }
        #endregion

        #region Рейтинг
        /// <summary>
        /// Elapsed handler of timerRating that hides the rating slider automatically. A
        /// TranslationX of 0 means the slider is shown. It slides right by the width of bvSlider
        /// over 400 ms and is then hidden on the main thread, because Elapsed can arrive off the UI
        /// thread. Stopping the timer makes it fire once per showing.
        /// </summary>
        private async void HideSliderRating(object s, System.Timers.ElapsedEventArgs e)
        {
            if (slRating.TranslationX == 0)
            {
                await slRating.TranslateTo(bvSlider.Width, 0, 400, Easing.CubicInOut);

                Device.BeginInvokeOnMainThread(() =>
                {
                    slRating.IsVisible = false;
                });

                timerRating.Stop();
            }
        }

        /// <summary>
        /// An empty rating is treated as 0. A zero rating hides the number and resets the icon
        /// colour, while any other value shows it. The normalised text is written back to the
        /// label.
        /// </summary>
        void ShowRating(string rating)
        {
            if (rating == "") rating = "0";

            if (rating == "0")
            {
                RatingIcon.TextColor = Color.Default;
                MyRating.IsVisible = false;
            }
            else
            {
                RatingIcon.TextColor = Color.FromHex("#FF9C02");
                MyRating.IsVisible = true;
            }

            MyRating.Text = rating;
        }

        private void SliderRating_ValueChanged(object sender, ValueChangedEventArgs e)
        {
            timerRating.Stop();
            // The slider value is rounded to a whole number, so 7.6 gives 8, and Math.Round rounds
            // halves to even, so 6.5 gives 6. The timer is stopped first so the slider stays
            // visible during a drag. The value is saved only in slRating_DragCompleted.
            MyRating.Text = Math.Round(slRating.Value) + "";
            ShowRating(MyRating.Text);
        }

        /// <summary>
        /// Toggles the slider. Hiding stops the timer first so Elapsed cannot start a second
        /// slide-out.
        /// </summary>
        private async void Rating_Tapped(object sender, EventArgs e)
        {
            if (slRating.TranslationX == 0)
            {
                timerRating.Stop();

                await slRating.TranslateTo(bvSlider.Width, 0, 400, Easing.CubicInOut);
                slRating.IsVisible = false;
            }
            else
            {
                try
                {
                    // Starts the slider at the shown rating. Text that is not an integer leaves
                    // the slider at its previous value. A changed Value raises ValueChanged, which
                    // rewrites the label with the rounded value.
                    slRating.Value = Convert.ToInt32(MyRating.Text);
                }
                catch { }

                // The slider is made visible before it slides in so the motion can be seen. The
                // auto-hide timer starts only after the 400 ms slide has finished.
                slRating.IsVisible = true;
                await slRating.TranslateTo(0, 0, 400, Easing.CubicInOut);
                timerRating.Start();
            }
        }

        private void slRating_DragCompleted(object sender, EventArgs e)
        {
            // Restarts the auto-hide countdown that ValueChanged stopped. It then saves the
            // rounded label text as the rating, writing the database first and the two lists
            // second, as View_Tapped does.
            timerRating.Start();

            using (SQLiteConnection db = new SQLiteConnection(SettingApp.ActiveBasePath))
            {
                db.Execute("PRAGMA synchronous = NORMAL");
                var item = db.Table<Movies>().Where(v => v.id.Equals(Data.SelectFilmID)).FirstOrDefault();
                item.Rating = MyRating.Text;
                db.Update(item);

                DetailPage.Film c = DetailPage.films.FirstOrDefault(i => i.Id == Data.SelectFilmID);
                if (c != null)
                {
                    c.Rating = MyRating.Text;
                }

                DetailPage.Film f = DetailPage.filteredFilms.FirstOrDefault(i => i.Id == Data.SelectFilmID);
                if (f != null)
                {
                    f.Rating = MyRating.Text;
                }
            }
        }
        #endregion

        #region Описание, Актеры, теги
        // Описание
        private void Description_Tapped(object sender, EventArgs e)
        {
            // A MaxLines of 5 marks the collapsed state, and a tap expands it to unlimited wrapped
            // lines. Any other MaxLines collapses back to five lines with an ellipsis at the end.
            if (txtDescription.MaxLines == 5)
            {
                txtDescription.MaxLines = Int32.MaxValue;
                txtDescription.LineBreakMode = LineBreakMode.WordWrap;
            }
            else
            {
                txtDescription.LineBreakMode = LineBreakMode.TailTruncation;
                txtDescription.MaxLines = 5;
            }
        }

        // Актеры
        private void ActorsWord_Tapped(object sender, EventArgs e)
        {
            // Same expand and collapse toggle as Description_Tapped, for the actor list.
            if (txtActors.MaxLines == 5)
            {
                txtActors.MaxLines = Int32.MaxValue;
                txtActors.LineBreakMode = LineBreakMode.WordWrap;
            }
            else
            {
                txtActors.LineBreakMode = LineBreakMode.TailTruncation;
                txtActors.MaxLines = 5;
            }
        }

        // Доп. информация
        private async void MoreInfo_Tapped(object sender, EventArgs e)
        {
            // Each entry pairs a shown value with the filter key sent to FilterSelect. Empty
            // fields are left out.
            List<string[]> word = new List<string[]>();
            if (!string.IsNullOrEmpty(yearFilm))
            {
                word.Add(new string[] { yearFilm, "year" });
            }
            if (!string.IsNullOrEmpty(locatedFilm))
            {
                word.Add(new string[] { locatedFilm, "located" });
            }
            if (!string.IsNullOrEmpty(resolutionFilm))
            {
                word.Add(new string[] { resolutionFilm, "resolution" });
            }
            if (!string.IsNullOrEmpty(qualityFilm))
            {
                word.Add(new string[] { qualityFilm, "quality" });
            }

            // When no field has a value, no sheet is shown.
            if (word.Count == 0)
            {
                return;
            }

            // The sheet returns the chosen text, the cancel text, or null when it is dismissed, so
            // both cases are checked before filtering.
            string result = await DisplayActionSheet("Показать фильмы:", "Отмена", null, word.Select(i => i[0]).ToArray());

            if (!string.IsNullOrEmpty(result))
            {
                if (result != "Отмена")
                {
                    // The chosen text is mapped back to its key by first match. With year 1999 and
                    // resolution 1920x1080, picking 1920x1080 calls FilterSelect("MoreInfo",
                    // "1920x1080", "resolution"). Two fields with the same text resolve to the
                    // earlier one.
                    string key = word.FirstOrDefault(x => x[0] == result)[1];
                    DetailPage.Instance.FilterSelect("MoreInfo", result, key);

                    // Closing this modal page returns the user to the filtered list.
                    await Navigation.PopModalAsync();
                }
            }
        }

        // Страны
        private async void Country_Tapped(object sender, EventArgs e)
        {
            // The comma-separated label text becomes trimmed options, so USA, France gives USA and
            // France. The chosen country is passed under the Country category with an empty key.
            string result = await DisplayActionSheet("Показать фильмы производства:", "Отмена", null, txtCountry.Text.Split(',').Select(x => x.Trim()).ToArray());

            if (!string.IsNullOrEmpty(result))
            {
                if (result != "Отмена")
                {
                    DetailPage.Instance.FilterSelect("Country", result, "");

                    await Navigation.PopModalAsync();
                }
            }
        }

        // Жанры
        private async void Genres_Tapped(object sender, EventArgs e)
        {
            // Same flow as Country_Tapped, using the genre label and the Genry category.
            string result = await DisplayActionSheet("Показать фильмы жанра:", "Отмена", null, txtGenry.Text.Split(',').Select(x => x.Trim()).ToArray());

            if (!string.IsNullOrEmpty(result))
            {
                if (result != "Отмена")
                {
                    DetailPage.Instance.FilterSelect("Genry", result, "");

                    await Navigation.PopModalAsync();
                }
            }
        }

        // Режисер
        private async void Directed_Tapped(object sender, EventArgs e)
        {
            // Same flow as Country_Tapped, using the director label and the Directed category.
            string result = await DisplayActionSheet("Показать фильмы режиссера:", "Отмена", null, txtDirected.Text.Split(',').Select(x => x.Trim()).ToArray());

            if (!string.IsNullOrEmpty(result))
            {
                if (result != "Отмена")
                {
                    DetailPage.Instance.FilterSelect("Directed", result, "");

                    await Navigation.PopModalAsync();
                }
            }
        }

        // Актеры
        private async void Actors_Tapped(object sender, EventArgs e)
        {
            // Same flow as Country_Tapped, using the full actor text and the Actors category.
            string result = await DisplayActionSheet("Показать фильмы с актером:", "Отмена", null, txtActors.Text.Split(',').Select(x => x.Trim()).ToArray());

            if (!string.IsNullOrEmpty(result))
            {
                if (result != "Отмена")
                {
                    DetailPage.Instance.FilterSelect("Actors", result, "");

                    await Navigation.PopModalAsync();
                }
            }
        }

        // Теги
        private async void Tags_Tapped(object sender, EventArgs e)
        {
            // Same flow as Country_Tapped, using the tag label and the Tags category.
            string result = await DisplayActionSheet("Показать фильмы с тегом:", "Отмена", null, txtTags.Text.Split(',').Select(x => x.Trim()).ToArray());

            if (!string.IsNullOrEmpty(result))
            {
                if (result != "Отмена")
                {
                    DetailPage.Instance.FilterSelect("Tags", result, "");

                    await Navigation.PopModalAsync();
                }
            }
        }
        #endregion
    }
}
