/*
 * Lets the user browse, filter, rename, delete and add entries in one of six name tables of the
 * SQLite database at SettingApp.ActiveBasePath: 0 Countries, 1 Genres, 2 Directed, 3 Actors, 4
 * Tags, 5 Located. SelectType loads the chosen table into the static items collection of Item
 * rows. Edit, remove, add and search all rebuild the list's BindingContext as a name-filtered,
 * name-sorted view of items. Selecting a row animates its TX value on a background task, first
 * closing any other open row. The picker's SelectedIndex decides which table each handler writes
 * to, so it has to match the table last loaded into items.
 */
using SQLite;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BoxMovies.Settings
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CGDAPage : ContentPage
    {
        /// <summary>
        /// Row model for the list. Name, TX and Visible raise PropertyChanged only when the value
        /// really changes, so bound controls update without redundant notifications.
        /// </summary>
        public class Item : INotifyPropertyChanged
        {
            public int Id { get; set; }

            private string name;
            public string Name {
                get => name;
                set   {
                    if (name != value) {
                        name = value;
                        OnPropertyChanged(nameof(Name));
                    }
                }
            }
            private double tx;
            public double TX {
                get => tx;
                set   {
                    if (tx != value) {
                        tx = value;
                        OnPropertyChanged(nameof(TX));
                    }
                }
            }
            private bool visible = false;
            public bool Visible {
                get => visible;
                set {
                    if (visible != value) {
                        visible = value;
                        OnPropertyChanged(nameof(Visible));
                    }
                }
            }


            public event PropertyChangedEventHandler PropertyChanged;
            /// <summary>
            /// Callers pass nameof explicitly. The CallerMemberName default only applies when the
            /// argument is omitted.
            /// </summary>
            public void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string prop = null) {
                if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(prop));
            }

        }

        /// <summary>
        /// The index selects which table to show, using the same 0–5 numbering as the picker.
        /// </summary>
        public CGDAPage(int index) 
        {       
            InitializeComponent();

            NavigationPage.SetHasNavigationBar(this, false);

            SelectType(index);
        }


        /// <summary>
        /// Pops the modal stack, so it assumes the page was pushed with PushModalAsync.
        /// </summary>
        private async void btnClose_Clicked(object sender, EventArgs e) => await Navigation.PopModalAsync();

      

        /// <summary>
        /// Static, so it is shared by every instance of the page and survives between them. It
        /// stays null until a SelectType call gets past the file check, which is why
        /// enSearch_TextChanged tests for null.
        /// </summary>
        public static ObservableCollection<Item> items { get; set; }


        private void SelectType(int index)
        {
            // Without a database file, the method returns before setting the picker or replacing
            // items, so the previous list (or none) stays in place.
            if (System.IO.File.Exists(SettingApp.ActiveBasePath) == false) return;

            // Keeps the picker in step with the loaded table, because the edit, remove and add
            // handlers read picker.SelectedIndex to decide which table to change.
            picker.SelectedIndex = index;


            // New rows start hidden with TX at 100, the same resting state the selection animation
            // restores when it closes a row.
            void addItem(int id, string name, string txt2)
            {
                Item ai = new Item
                {
                    Id = id,
                    Name = name,
                    TX = 100,
                    Visible = false
                };
                items.Add(ai);
            }



            using (SQLite.SQLiteConnection conn = new SQLite.SQLiteConnection(SettingApp.ActiveBasePath))
            {

                // A fresh collection replaces the old one, so rows from the previously shown table
                // are dropped. An index outside 0–5 leaves it empty.
                items = new ObservableCollection<Item>();

                switch (index)
                {
                    case 0:
                        foreach (Countries item in conn.Table<Countries>())
                            addItem(item.id, item.Name, "");
                        break;
                    case 1:
                        foreach (Genres item in conn.Table<Genres>())
                            addItem(item.id, item.Name, "");
                        break;
                    case 2:
                        foreach (Directed item in conn.Table<Directed>())
                            addItem(item.id, item.Name, "");
                        break;
                    case 3:
                        foreach (Actors item in conn.Table<Actors>())
                            addItem(item.id, item.Name, "");
                        break;
                    case 4:
                        foreach (Tags item in conn.Table<Tags>())
                            addItem(item.id, item.Name, "");
                        break;
                    case 5:
                        foreach (Located item in conn.Table<Located>())
                            addItem(item.id, item.Name, "");
                        break;
                }

                string search = "";

                if (enSearch.Text != null)
                    search = enSearch.Text.ToLower();

                // Case-insensitive substring match through ToLower. An empty search matches every
                // row because Contains("") is true. For example, "Fr" becomes "fr" and keeps
                // "Africa" and "France", in that order. The binding holds a lazy query over items,
                // re-evaluated whenever the list enumerates it.
                lvList.BindingContext = items.Where(i => i.Name.ToLower().Contains(search)).OrderBy(i => i.Name);
            }
        }

        /// <summary>
        /// Reloads the rows whenever the user switches to another table.
        /// </summary>
        private void picker_SelectedIndexChanged(object sender, EventArgs e) => SelectType(picker.SelectedIndex);


        private async void lvList_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            var item = lvList.SelectedItem as Item;

            if (item == null) return;

            // Normally at most one row is open. If the newly selected row is itself the open one,
            // it is closed here and then reopened below.
            var openItem = items.Where(i => i.Visible == true).FirstOrDefault();


            if (openItem != null)
                await Task.Factory.StartNew(() =>
                {
                    // Closing steps TX through 0, 2, 4 … 98 in 50 steps with about 1 ms between
                    // them. Only then is the row hidden and TX reset to 100, ready for the next
                    // opening.
                    for (int i = 0; i < 50; i++)
                    {
                        openItem.TX = i * 2;
                        System.Threading.Thread.Sleep(1);
                    }
                    openItem.Visible = false;
                    openItem.TX = 100;
                });
            

            // This runs only after the closing task has completed, so two rows are never animating
            // at once.
            await Task.Factory.StartNew(() =>
            {
                // TX is set back to 100 before the row becomes visible, so the animation always
                // starts from the closed position.
                item.TX = 100;
                item.Visible = true;


                // Counts TX down from 100 to 1 (100 − 99), with about 1 ms between steps. The
                // property changes are raised from the background task's thread.
                for (int i = 0; i < 100; i++)
                {
                    item.TX = (100 - i);
                    System.Threading.Thread.Sleep(1);
                }
            });


        }

        private async void Edit_Tapped(object sender, EventArgs e)
        {
            var item = lvList.SelectedItem as Item;

            if (item == null) return;


            // Prefills the prompt with the current name. Cancel returns null, which stops the
            // edit.
            String result = await Xamarin.Forms.Application.Current.MainPage.DisplayPromptAsync("Редактирование", null, "Сохранить", "Отмена", initialValue: item.Name);

            if (result == null) return;

            // Upper-cases only the first character: "drama" becomes "Drama", while " drama" stays
            // unchanged because its first character is a space. Empty or whitespace-only input
            // skips this step and is used as it is.
            if (!string.IsNullOrEmpty(result.Trim()))
                result = result.Substring(0, 1).ToUpper() + (result.Length > 1 ? result.Substring(1) : "");



            using (SQLite.SQLiteConnection conn = new SQLite.SQLiteConnection(SettingApp.ActiveBasePath))
            {
                // This setting applies only to this connection and lasts only until it is closed.
                conn.Execute("PRAGMA synchronous = NORMAL");


                // The database row is found by the Item's Id in the table that the picker
                // currently selects. If no row matches, nothing is written, but the in-memory name
                // below is still changed.
                switch (picker.SelectedIndex)
                {
                    case 0:
                        var upCountries = conn.Table<Countries>().Where(v => v.id == item.Id).FirstOrDefault();

                        if (upCountries != null)
                        {
                            upCountries.Name = result;
                            conn.Update(upCountries);
                        }
                        break;

                    case 1:
                        var upGenres = conn.Table<Genres>().Where(v => v.id == item.Id).FirstOrDefault();

                        if (upGenres != null)
                        {
                            upGenres.Name = result;
                            conn.Update(upGenres);
                        }
                        break;
                    case 2:
                        var upDirect = conn.Table<Directed>().Where(v => v.id == item.Id).FirstOrDefault();

                        if (upDirect != null)
                        {
                            upDirect.Name = result;
                            conn.Update(upDirect);
                        }
                        break;
                    case 3:
                        var upActors = conn.Table<Actors>().Where(v => v.id == item.Id).FirstOrDefault();

                        if (upActors != null)
                        {
                            upActors.Name = result;
                            conn.Update(upActors);
                        }
                        break;
                    case 4:
                        var upTags = conn.Table<Tags>().Where(v => v.id == item.Id).FirstOrDefault();

                        if (upTags != null)
                        {
                            upTags.Name = result;
                            // Renaming a tag also resets its Color to an empty string.
                            upTags.Color = "";
                            conn.Update(upTags);
                        }
                        break;
                    case 5:
                        var upLocated = conn.Table<Located>().Where(v => v.id == item.Id).FirstOrDefault();

                        if (upLocated != null)
                        {
                            upLocated.Name = result;
                            conn.Update(upLocated);
                        }
                        break;
                }

                // The Name setter raises PropertyChanged so the row's text updates. The list is
                // then rebuilt so the renamed row moves to its new sorted place.
                item.Name = result;


                string search = "";

                if (enSearch.Text != null)
                    search = enSearch.Text.ToLower();


                lvList.BindingContext = items.Where(i => i.Name.ToLower().Contains(search)).OrderBy(i => i.Name);

                lvList.ScrollTo(item, ScrollToPosition.MakeVisible, animated: false);//прокрутка до item
            }

        }

        private async void Remove_Tapped(object sender, EventArgs e)
        {
            var item = lvList.SelectedItem as Item;


            if (item == null) return;


            // The confirmation message depends on the table. An index outside 0–5 leaves it empty.
            string delText = "";


            switch (picker.SelectedIndex)
            {
                case 0:
                    delText = "Вы действительно хотите удалить эту страну?";
                    break;

                case 1:
                    delText = "Вы действительно хотите этот жанр?";
                    break;
                case 2:
                    delText = "Вы действительно хотите этого режиссера?";
                    break;
                case 3:
                    delText = "Вы действительно хотите этого актера?";
                    break;
                case 4:
                    delText = "Вы действительно хотите этот тег?";
                    break;
                case 5:
                    delText = "Вы действительно хотите это расположение?";
                    break;
            }


            // DisplayAlert returns true only when the accept button is pressed, so cancelling or
            // dismissing the dialog aborts the removal.
            if (!await DisplayAlert("Удаление "+item.Name, delText, "Удалить", "Отмена")) return;


            using (SQLite.SQLiteConnection conn = new SQLite.SQLiteConnection(SettingApp.ActiveBasePath))
            {
                conn.Execute("PRAGMA synchronous = NORMAL");

                switch (picker.SelectedIndex)
                {
                    case 0:
                        // Each case deletes the row itself and then every link row that points to
                        // it through the matching Links table's ID column. Id is an int, so the
                        // interpolated SQL contains only digits.
                        conn.Execute($"DELETE FROM Countries WHERE id={item.Id}");
                        conn.Execute($"DELETE FROM LinksCountries WHERE CountriesID={item.Id}");
                        break;
                    case 1:
                        conn.Execute($"DELETE FROM Genres WHERE id={item.Id}");
                        conn.Execute($"DELETE FROM LinksGenres WHERE GenresID={item.Id}");
                        break;
                    case 2:
                        conn.Execute($"DELETE FROM Directed WHERE id={item.Id}");
                        conn.Execute($"DELETE FROM LinksDirected WHERE DirectedID={item.Id}");
                        break;
                    case 3:
                        conn.Execute($"DELETE FROM Actors WHERE id={item.Id}");
                        conn.Execute($"DELETE FROM LinksActors WHERE ActorsID={item.Id}");
                        break;
                    case 4:
                        conn.Execute($"DELETE FROM Tags WHERE id={item.Id}");
                        conn.Execute($"DELETE FROM LinksTags WHERE TagsID={item.Id}");
                        break;
                    case 5:
                        conn.Execute($"DELETE FROM Located WHERE id={item.Id}");
                        conn.Execute($"DELETE FROM LinksLocated WHERE LocatedID={item.Id}");
                        break;
                }


                // The row is removed from the in-memory collection and from the rebuilt filtered
                // view, with no reload from the database.
                items.Remove(item);


                string search = "";

                if (enSearch.Text != null)
                    search = enSearch.Text.ToLower();

                lvList.BindingContext = items.Where(i => i.Name.ToLower().Contains(search)).OrderBy(i => i.Name);

            }

        }


        private async void btnAdd_Clicked(object sender, EventArgs e)
        {
            // The prompt title depends on the table. An index outside 0–5 leaves it empty.
            string txt = "";

            switch (picker.SelectedIndex)
            {
                case 0:
                    txt = "Добавление страны";
                    break;
                case 1:
                    txt = "Добавление жанра";
                    break;
                case 2:
                    txt = "Добавление режиссера";
                    break;
                case 3:
                    txt = "Добавление актера";
                    break;
                case 4:
                    txt = "Добавление тега";
                    break;
                case 5:
                    txt = "Добавление расположения";
                    break;
            }
           

            // Starts with an empty field. Cancel returns null, which stops the add.
            String result = await Xamarin.Forms.Application.Current.MainPage.DisplayPromptAsync(txt, null, "Сохранить", "Отмена", initialValue: "");

            
            if (result == null) return;

            // Same first-letter capitalization as in Edit_Tapped: "comedy" becomes "Comedy".
            if (!string.IsNullOrEmpty(result.Trim()))
                result = result.Substring(0, 1).ToUpper() + (result.Length > 1 ? result.Substring(1) : "");

            using (SQLite.SQLiteConnection conn = new SQLite.SQLiteConnection(SettingApp.ActiveBasePath))
            {
                conn.Execute("PRAGMA synchronous = NORMAL");

               
                // The cleaned name is used only as a LIKE pattern for the duplicate check, and in
                // LIKE "_" matches any single character. So "O'Brien" is checked as "O_Brien",
                // which still matches a stored "O'Brien" and also "O Brien". The row itself is
                // inserted with the unmodified result.
                string insName = result.Replace("'", "_").Replace("[", "_").Replace("]", "_");

                int newId = 0;

                switch (picker.SelectedIndex)
                {
                    case 0:
                        // SQLite's LIKE ignores case for ASCII letters, so "usa" counts as a
                        // duplicate of "USA". If a match is found, nothing is inserted and the
                        // list is left unchanged, with no message shown.
                        var existingCountry = conn.Query<Countries>("SELECT * FROM Countries WHERE Name LIKE ?", insName).FirstOrDefault();

                        if (existingCountry == null)
                        {
                            var newCountries = new Countries { Name = result };
                            conn.Insert(newCountries);


                            // last_insert_rowid is tracked per connection, so it returns the id of
                            // the Insert just above on this same connection.
                            newId = conn.ExecuteScalar<int>("SELECT last_insert_rowid()");

                            // The new row is added to items only after a successful insert, so its
                            // Id matches the database row.
                            addItemAndVisible(result, "", newId);
                        }
                        break;

                    case 1:
                        var existingGenre = conn.Query<Genres>("SELECT * FROM Genres WHERE Name LIKE ?", insName).FirstOrDefault();

                        if (existingGenre == null)
                        {
                            var newGenres = new Genres { Name = result };
                            conn.Insert(newGenres);


                            newId = conn.ExecuteScalar<int>("SELECT last_insert_rowid()");

                            addItemAndVisible(result, "", newId);
                        }
                        break;
                    case 2:
                        var existingDirector = conn.Query<Directed>("SELECT * FROM Directed WHERE Name LIKE ?", insName).FirstOrDefault();

                        if (existingDirector == null)
                        {
                            var newDirected = new Directed { Name = result };
                            conn.Insert(newDirected);


                            newId = conn.ExecuteScalar<int>("SELECT last_insert_rowid()");

                            addItemAndVisible(result, "", newId);
                        }
                        break;
                    case 3:
                        var existingActor = conn.Query<Actors>("SELECT * FROM Actors WHERE Name LIKE ?", insName).FirstOrDefault();

                        if (existingActor == null)
                        {
                            var newActors = new Actors { Name = result };
                            conn.Insert(newActors);


                            newId = conn.ExecuteScalar<int>("SELECT last_insert_rowid()");

                            addItemAndVisible(result, "", newId);
                        }
                        break;
                    case 4:
                        var existingTag = conn.Query<Tags>("SELECT * FROM Tags WHERE Name LIKE ?", insName).FirstOrDefault();

                        if (existingTag == null)
                        {
                            var newTags = new Tags { Name = result, Color = "" };
                            conn.Insert(newTags);


                            newId = conn.ExecuteScalar<int>("SELECT last_insert_rowid()");

                            addItemAndVisible(result, "", newId);
                        }
                        break;
                    case 5:
                        var existingLocation = conn.Query<Located>("SELECT * FROM Located WHERE Name LIKE ?", insName).FirstOrDefault();

                        if (existingLocation == null)
                        {
                            var newLocated = new Located { Name = result };
                            conn.Insert(newLocated);


                            newId = conn.ExecuteScalar<int>("SELECT last_insert_rowid()");

                            addItemAndVisible(result, "", newId);
                        }
                        break;
                }

            }
        }

        /// <summary>
        /// Appends a hidden row in the closed position (TX 100) and rebuilds the filtered view. The
        /// new entry shows up only if its name matches the current search text.
        /// </summary>
        private void addItemAndVisible(string name, string txt2, int id)
        {
            Item ai = new Item
            {
                Name = name,
                Id = id,
                Visible=false,
                TX = 100
            };
            items.Add(ai);


            string search = "";

            if (enSearch.Text != null)
                search = enSearch.Text.ToLower();

            lvList.BindingContext = items.Where(i => i.Name.ToLower().Contains(search)).OrderBy(i => i.Name);
        }

        private void enSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Typing before any table has been loaded has no effect, because items is still null.
            if (items == null) return;

            string search = "";

            if (enSearch.Text != null)
                search = enSearch.Text.ToLower();

            lvList.BindingContext = items.Where(i => i.Name.ToLower().Contains(search)).OrderBy(i => i.Name);
        }
    }
}
