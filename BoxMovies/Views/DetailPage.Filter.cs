/*
 * Filters the page's film list from the search box, pickers, rating switch and slider, and the
 * tag, director and actor entries, then binds the result to the list view and updates the
 * counters. Each control's change handler calls Filter. Filter narrows one lazy LINQ query step by
 * step, using the link tables (dbLinks*) joined to word tables by id to turn a chosen location,
 * country, genre, tag, director or actor into film ids. The click* flags make the next tag,
 * director or actor search exact once. The rest of the file animates the filter panel, the
 * full-width filter entry, the scroll-up button and the add-film hint.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using System.IO;

namespace BoxMovies.Views
{
    public partial class DetailPage : ContentPage
    {
        /// <summary>
        /// Builds the filtered list as one deferred query that runs only when the
        /// ObservableCollection copies it. Each active control adds a condition, so the conditions
        /// combine with AND. A picker counts only at index 1 or higher, so index 0 and -1 both mean
        /// "no filter". Returns early without touching the list when the active base file is
        /// missing or stopFilter is set.
        /// </summary>
        void Filter()
        {
            if (!File.Exists(SettingApp.ActiveBasePath) || stopFilter)
                return;

            // An empty search string keeps every film, because Contains("") is true for any name.
            string searchFilm = "";
            if (entrySearch.Text != null)
                searchFilm = entrySearch.Text.ToLower().Trim();

            IEnumerable<Film> matches = films.Where(film => film.Name.ToLower().Contains(searchFilm) ||
            film.AltName.ToLower().Contains(searchFilm));

            // The year is a prefix match after the fixed label text is stripped. For example,
            // "2010" keeps a film whose Year is "2010"; a label-only item leaves "" and keeps
            // everything.
            if (pickerYear.SelectedIndex >= 1)
            {
                string year = pickerYear.SelectedItem.ToString().Replace("Любой год", "").ToLower().Trim();
                matches = matches.Where(film => film.Year.ToLower().StartsWith(year));
            }

            // Index 1 keeps films with View true; any higher index keeps films with View false.
            if (pickerShow.SelectedIndex >= 1)
            {
                bool view = false;
                if (pickerShow.SelectedIndex == 1) view = true;
                matches = matches.Where(film => film.View == view);
            }

            // Same scheme as the show picker: index 1 keeps favourites, a higher index keeps the
            // rest.
            if (pickerFav.SelectedIndex >= 1)
            {
                bool fav = false;
                if (pickerFav.SelectedIndex == 1) fav = true;
                matches = matches.Where(film => film.Fav == fav);
            }

            // The slider is rounded and compared to Rating as text. For example, 3.6 becomes 4 and
            // matches Rating "4". Zero instead keeps films with no rating or Rating "0".
            if (swRating.IsToggled)
            {
                int value = (int)Math.Round(slRating.Value);
                if (value > 0)
                    matches = matches.Where(film => film.Rating.Equals(value.ToString()));
                else
                    matches = matches.Where(film => string.IsNullOrEmpty(film.Rating) || film.Rating == "0");
            }

            if (pickerLocate.SelectedIndex >= 1)
            {
                // The special "without location" item keeps films that have no link to any known
                // location. It collects the films that have at least one link, then removes them
                // with Except.
                if (pickerLocate.SelectedItem.ToString() == "Без расположения")
                {
                    var locatedLinks = dbLinksLocated.Join(
                                               dbLocated,
                                               l => l.id,
                                               c => c.id,
                                               (lc, c) => new { FilmID = lc.FilmID });

                    var filmsWithLocation = matches.Join(
                                                 locatedLinks,
                                                 f => f.Id,
                                                 c => c.FilmID,
                                                 (f, c) => f).Distinct();

                    matches = matches.Except(filmsWithLocation);
                }
                else
                {
                    // The chosen name is resolved to an id. Every location row with that id is
                    // then used, so all films linked to it are kept. If the name is not found, the
                    // location filter is skipped.
                    WordData locatedWord = dbLocated.FirstOrDefault(l => l.Name == pickerLocate.SelectedItem.ToString());
                    if (locatedWord != null)
                    {
                        IEnumerable<WordData> located = dbLocated.Where(l => l.id == locatedWord.id);

                        var NewQuery = dbLinksLocated.Join(
                                                   located,
                                                   l => l.id,
                                                   c => c.id,
                                                   (lc, c) => new { FilmID = lc.FilmID });

                        matches = matches.Join(
                                                 NewQuery,
                                                 f => f.Id,
                                                 c => c.FilmID,
                                                 (f, c) => f).Distinct();
                    }
                }
            }

            if (pickerResolution.SelectedIndex >= 1)
            {
                // After the label text is stripped, the resolution must match exactly, ignoring
                // case. A label-only item becomes "" and so keeps only films whose Resolution is
                // empty.
                string resolution = pickerResolution.SelectedItem.ToString().Replace("Нестандартное разрешение", "");
                matches = matches.Where(film => film.Resolution.ToLower().Equals(resolution.ToLower()));
            }

            if (pickerQuality.SelectedIndex >= 1)
            {
                // Works like the resolution filter, but on VideoQuality.
                string quality = pickerQuality.SelectedItem.ToString().Replace("Неопределенно", "");
                matches = matches.Where(film => film.VideoQuality.ToLower().Equals(quality.ToLower()));
            }

            if (pickerCountry.SelectedIndex >= 1)
            {
                // Countries are matched by name prefix, then mapped to film ids through the link
                // table. A film with several matching links would appear more than once, so
                // Distinct collapses it. A label-only item gives an empty prefix, so any film with
                // at least one country link passes.
                string country = pickerCountry.SelectedItem.ToString().Replace("Все страны", "");
                IEnumerable<WordData> countries = dbCountries.Where(c => c.Name.ToLower().StartsWith(country.ToLower()));

                var NewQuery = dbLinksCountries.Join(
                                           countries,
                                           l => l.id,
                                           c => c.id,
                                           (lc, c) => new { FilmID = lc.FilmID });

                matches = matches.Join(
                                         NewQuery,
                                         f => f.Id,
                                         c => c.FilmID,
                                         (f,c) => f).Distinct();
            }

            if (pickerGenres.SelectedIndex >= 1)
            {
                // Genre filtering follows the same prefix-join-Distinct pattern as countries.
                string genre = pickerGenres.SelectedItem.ToString().Replace("Все жанры", "");
                IEnumerable<WordData> genres = dbGenres.Where(g => g.Name.ToLower().StartsWith(genre.ToLower()));

                var NewQuery = dbLinksGenres.Join(
                                           genres,
                                           l => l.id,
                                           g => g.id,
                                           (lg, g) => new { FilmID = lg.FilmID });

                matches = matches.Join(
                                         NewQuery,
                                         f => f.Id,
                                         g => g.FilmID,
                                         (f, g) => f).Distinct();
            }

            if (entrySearchTag.Text != null && entrySearchTag.Text.Trim().Length > 0)
            {
                // clickTag asks for an exact, case-insensitive tag name match. It is cleared here,
                // so the next run falls back to a prefix match while the user keeps typing.
                if (clickTag)
                {
                    IEnumerable<WordData> tags = dbTags.Where(t => t.Name.ToLower() == entrySearchTag.Text.ToLower());
                    var NewQuery = dbLinksTags.Join(
                                           tags,
                                           l => l.id,
                                           t => t.id,
                                           (lc, t) => new { FilmID = lc.FilmID });

                    matches = matches.Join(
                                             NewQuery,
                                             f => f.Id,
                                             t => t.FilmID,
                                             (f, t) => f).Distinct();
                    clickTag = false;
                }
                else
                {
                    // Without the click flag, any tag whose name starts with the typed text
                    // counts.
                    IEnumerable<WordData> tags = dbTags.Where(t => t.Name.ToLower().StartsWith(entrySearchTag.Text.ToLower()));
                    var NewQuery = dbLinksTags.Join(
                                              tags,
                                              l => l.id,
                                              t => t.id,
                                              (lc, t) => new { FilmID = lc.FilmID });

                    matches = matches.Join(
                                             NewQuery,
                                             f => f.Id,
                                             t => t.FilmID,
                                             (f, t) => f).Distinct();
                }
            }

            if (entrySearchDirector.Text != null && entrySearchDirector.Text.Trim().Length > 0)
            {
                // The exact director match is used once and the flag is then cleared. Otherwise a
                // name containing the typed text anywhere matches.
                if (clickDirected)
                {
                    IEnumerable<WordData> directed = dbDirected.Where(d => d.Name.ToLower().Equals(entrySearchDirector.Text.ToLower()));
                    var NewQuery = dbLinksDirected.Join(
                                                  directed,
                                                  l => l.id,
                                                  d => d.id,
                                                  (ld, d) => new { FilmID = ld.FilmID });

                    matches = matches.Join(
                                             NewQuery,
                                             f => f.Id,
                                             d => d.FilmID,
                                             (f, d) => f).Distinct();
                    clickDirected = false;
                }
                else
                {
                    // Contains rather than StartsWith, so typing a surname finds a full name.
                    IEnumerable<WordData> directed = dbDirected.Where(d => d.Name.ToLower().Contains(entrySearchDirector.Text.ToLower()));
                    var NewQuery = dbLinksDirected.Join(
                                                  directed,
                                                  l => l.id,
                                                  d => d.id,
                                                  (ld, d) => new { FilmID = ld.FilmID });

                    matches = matches.Join(
                                             NewQuery,
                                             f => f.Id,
                                             d => d.FilmID,
                                             (f, d) => f).Distinct();
                }
            }

            if (entrySearchActor.Text != null && entrySearchActor.Text.Trim().Length > 0)
            {

                // Actor search mirrors director search: exact once after clickActor, otherwise a
                // substring match.
                if (clickActor)
                {
                    IEnumerable<ActorsData> actors = dbActors.Where(a => a.Name.ToLower().Equals(entrySearchActor.Text.ToLower()));
                    var NewQuery = dbLinksActors.Join(
                                           actors,
                                           l => l.id,
                                           a => a.id,
                                           (la, a) => new { FilmID = la.FilmID });

                    matches = matches.Join(
                                             NewQuery,
                                             f => f.Id,
                                             a => a.FilmID,
                                             (f, a) => f).Distinct();
                    clickActor = false;
                }
                else
                {
                    IEnumerable<ActorsData> actors = dbActors.Where(a => a.Name.ToLower().Contains(entrySearchActor.Text.ToLower()));
                    var NewQuery = dbLinksActors.Join(
                                           actors,
                                           l => l.id,
                                           a => a.id,
                                           (la, a) => new { FilmID = la.FilmID });

                    matches = matches.Join(
                                             NewQuery,
                                             f => f.Id,
                                             a => a.FilmID,
                                             (f, a) => f).Distinct();
                }
            }

            // Enumerating here runs the whole query. The lambdas read the entries' current text at
            // this moment, not when each condition was added.
            filteredFilms = new ObservableCollection<Film>(matches);
            listView_films.BindingContext = filteredFilms;

            // The found-count label shows only when the filter actually removed films. If every
            // film matches, the label hides and its text resets to "0".
            int countFilteredFilms = filteredFilms.Count();
            int countFilms = films.Count();
            if (countFilteredFilms != countFilms)
            {
                labelSW.IsVisible = true;
                lbCountSearchFilms.Text = countFilteredFilms.ToString();
            }
            else
            {
                labelSW.IsVisible = false;
                lbCountSearchFilms.Text = "0";
            }

            ShowCountFilmToPanel();
        }


        /// <summary>
        /// Shows the total number of films, not the filtered count. It reveals the add-film hint
        /// only when the collection is empty. It does nothing while films is still null.
        /// </summary>
        public void ShowCountFilmToPanel()
        {
            if (films == null) return;
            int count = films.Count();
            lbCountFilms.Text = count.ToString();

            if (count == 0)
                gridAddFilm.IsVisible = true;
            else
                gridAddFilm.IsVisible = false;
        }


        /// <summary>
        /// Turning the switch on filters at once and shows the rounded rating beside the icon.
        /// Turning it off restores the "all" label and orange icon, and zeroes the slider.
        /// </summary>
        private void swRating_Toggled(object sender, ToggledEventArgs e)
        {
            if (swRating.IsToggled)
            {
                Filter();
                ShowRating();
            }
            else
            {
                // Switching the rating filter off re-filters here only when the slider already
                // rounds to zero; otherwise setting the slider to zero below raises ValueChanged,
                // which filters once.
                if ((int)Math.Round(slRating.Value) == 0)
                    Filter();

                labelRating.IsVisible = true;
                labelRating.Text = "ВСЕ";
                lbIconRating.TextColor = Color.FromHex("#FF9C02");
                slRating.Value = 0;
            }
        }

        /// <summary>
        /// Runs whenever the slider moves, including when swRating_Toggled sets it to 0. In that
        /// case Filter ignores the rating because the switch is off.
        /// </summary>
        private void slRating_ValueChanged(object sender, ValueChangedEventArgs e)
        {
            int rating = (int)Math.Round(slRating.Value);
            // lastRoundedRating holds the last whole value, so sliding within the same integer step
            // does not re-run the filter.
            if (lastRoundedRating != rating)
            {
                lastRoundedRating = rating;
                Filter();
                ShowRating();
            }
        }

        /// <summary>
        /// Only acts while the rating filter is on. At 0 it greys the icon and hides the number;
        /// above 0 it colours the icon and shows the rounded value. For example, 2.4 shows "2".
        /// </summary>
        private void ShowRating()
        {
            int rating = (int)Math.Round(slRating.Value);
            if (rating == 0 && swRating.IsToggled)
            {
                lbIconRating.TextColor = Color.Default;
                labelRating.IsVisible = false;
            }
            else
            {
                if (swRating.IsToggled)
                {
                    lbIconRating.TextColor = Color.FromHex("#FF9C02");
                    labelRating.IsVisible = true;
                    labelRating.Text = Math.Round(slRating.Value).ToString();
                }
            }
        }

        /// <summary>
        /// Choosing the first item resets the picker to -1, which raises this handler again. On
        /// that second call the index is -1, so Filter runs once with the picker cleared.
        /// </summary>
        private void picker_SelectedIndexChanged(object sender, EventArgs e)
        {
            Picker picker = sender as Picker;
            if (picker.SelectedIndex == 0)
            {
                picker.SelectedIndex = -1;
                return;
            }

            Filter();
        }

        private void entry_TextChanged(object sender, TextChangedEventArgs e)
        {
            Filter();
        }

        /// <summary>
        /// Swaps the tapped compact entry for the full-width eFilter overlay. The compact entry is
        /// unfocused, the filter panel slides down, and eFilter takes its placeholder and text.
        /// eFilter is then faded in and focused. eFilterCompact remembers which entry to write back
        /// to.
        /// </summary>
        private async void entry_Focused(object sender, FocusEventArgs e)
        {
            eFilterCompact = sender as Entry;
            eFilterCompact.Unfocus();

            await ShowHidePanelFilterAsync(false);

            gFilter.Opacity = 0;
            eFilter.Placeholder = eFilterCompact.Placeholder;
            eFilter.Text = eFilterCompact.Text;
            gFilter.IsVisible = true;
            await gFilter.FadeTo(1, 100, Easing.Linear);
            eFilter.Focus();
        }

        /// <summary>
        /// Copies each edit back to the compact entry so both entries hold the same text.
        /// </summary>
        private void eFilter_TextChanged(object sender, TextChangedEventArgs e)
        {
            eFilterCompact.Text = eFilter.Text;
        }

        /// <summary>
        /// Fades the overlay out before the panel slides back up, so the two animations don't
        /// overlap on screen.
        /// </summary>
        private async void eFilter_Unfocused(object sender, FocusEventArgs e)
        {
            await gFilter.FadeTo(0, 200, Easing.Linear);
            gFilter.IsVisible = false;

            await ShowHidePanelFilterAsync(true);
        }

        /// <summary>
        /// Records the panel's laid-out height as the distance it slides to hide. The grid is then
        /// hidden until first opened.
        /// </summary>
        private void gridFilter_SizeChanged(object sender, EventArgs e)
        {
            FilterHeight = gridFilter.Height;
            gridFilter.IsVisible = false;
        }

        private void CloseFilter_Tapped(object sender, EventArgs e)
        {
            ShowHidePanelFilter();
        }

        private void OpenFilter_Tapped(object sender, EventArgs e)
        {
            ShowHidePanelFilter();
        }

        /// <summary>
        /// Toggles the filter panel. The search grid, if shown, first slides off to the right by
        /// the full page width. A positive TranslationY means the panel is currently pushed down
        /// out of view, so it is shown and slid up. With the panel shown, the Android soft keyboard
        /// resizes the window; with it hidden, the window pans instead.
        /// </summary>
        private async void ShowHidePanelFilter()
        {
            if (gridMainSearch.IsVisible)
            {
                await gridMainSearch.TranslateTo(gridMain.Width, 0, 500, Easing.CubicIn);
                gridMainSearch.IsVisible = false;
            }



            if (gridFilter.TranslationY > 0)
            {
                Xamarin.Forms.PlatformConfiguration.AndroidSpecific.Application.UseWindowSoftInputModeAdjust(Application.Current.On<Xamarin.Forms.PlatformConfiguration.Android>(),
                Xamarin.Forms.PlatformConfiguration.AndroidSpecific.WindowSoftInputModeAdjust.Resize);

                gridFilter.IsVisible = true;
                await ShowHidePanelFilterAsync(true);
            }
            else
            {
                await ShowHidePanelFilterAsync(false);
                gridFilter.IsVisible = false;

                Xamarin.Forms.PlatformConfiguration.AndroidSpecific.Application.UseWindowSoftInputModeAdjust(Application.Current.On<Xamarin.Forms.PlatformConfiguration.Android>(),
                Xamarin.Forms.PlatformConfiguration.AndroidSpecific.WindowSoftInputModeAdjust.Pan);
            }
        }

        /// <summary>
        /// Slides the panel to its resting position or down by the recorded FilterHeight over 500
        /// ms. Callers await it to order visibility changes around the slide.
        /// </summary>
        private async Task ShowHidePanelFilterAsync(bool show)
        {
            if (show)
            {
                await gridFilter.TranslateTo(0, 0, 500, Easing.CubicOut);
            }
            else
            {
                await gridFilter.TranslateTo(0, FilterHeight, 500, Easing.CubicIn);
            }
        }





        /// <summary>
        /// Timer callback that runs once per start because it stops the timer first. The visibility
        /// change is posted to the main thread because a System.Timers timer raises Elapsed off the
        /// UI thread.
        /// </summary>
        private async void HideScrollButton(object sender, System.Timers.ElapsedEventArgs e)
        {
            timerScrollButton.Stop();

            await gridScrollUp.FadeTo(0, 1000);

            Device.BeginInvokeOnMainThread(() => {
                gridScrollUp.IsVisible = false;
            });
        } 

        /// <summary>
        /// Restarting the timer on each scroll event delays hiding until the interval has passed
        /// since the last scroll. The button only fades in when it was hidden, so continued
        /// scrolling doesn't restart the fade.
        /// </summary>
        private async void listView_films_Scrolled(object sender, ScrolledEventArgs e)
        {
            timerScrollButton.Stop();
            timerScrollButton.Start();

            if (gridScrollUp.IsVisible == false)
            {
                gridScrollUp.Opacity = 0;
                gridScrollUp.IsVisible = true;
                await gridScrollUp.FadeTo(1, 1000);            
            }
        }

        /// <summary>
        /// Stopping the timer first keeps HideScrollButton from running its own fade during this
        /// one.
        /// </summary>
        private async void ScrollUp_Tapped(object sender, EventArgs e)
        {
            // Scrolling to the first film shown needs a non-empty list; with none, the tap does
            // nothing.
            if (filteredFilms != null && filteredFilms.Count > 0)
            {
                timerScrollButton.Stop();
                listView_films.ScrollTo(filteredFilms.FirstOrDefault(), ScrollToPosition.Start, false);
                await gridScrollUp.FadeTo(0, 1000);
                gridScrollUp.IsVisible = false;
            }
        }

        /// <summary>
        /// Cancelling any running animation lets a repeated tap restart the flash at full opacity.
        /// The hint then fades out over one second and is hidden.
        /// </summary>
        private async void gridAddFilm_Tapped(object sender, EventArgs e)
        {
            bvAddFilm.CancelAnimations();
            bvAddFilm.Opacity = 1;
            bvAddFilm.IsVisible = true;
            await bvAddFilm.FadeTo(0, 1000, Easing.CubicOut);
            bvAddFilm.IsVisible = false;
        }
    }
}
