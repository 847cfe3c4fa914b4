/*
 * Runs the base-management flows through the phone and checks both the screen dump and the files
 * and Settings.xml they leave. Tests create .bm3 files with MakeBase, or copy them to external
 * storage or a folder outside the app. They then drive the menu and SelectBasePage with Do, giving
 * answers to prompts and file choosers as plain strings in the same call. Settings.xml is read
 * afresh after each step, since the app rewrites it whenever the active base or the linked list
 * changes.
 */
using System;
using System.IO;
using System.Linq;
using SQLite;
using Xunit;

namespace BoxMovies.Tests
{
    // Bases from the menu: a new base, SelectBasePage (open, link, copy, delete) and the menu footer.
    public class BasesTests : PhoneTest
    {
        /// <summary>
        /// This is read on every use, so each assert sees the file as the app last wrote it.
        /// </summary>
        static string SettingsXml => File.ReadAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Settings.xml"));

        [Fact]
        public void NewBaseFromTheMenuIsCreatedSeededAndMadeActive()
        {
            var path = Path.Combine(Bases, "Фильмы.bm3");
            // Cancelling the name prompt creates no file and raises no alert.
            Assert.DoesNotContain("ALERT", Do("tap #2", "tap Создать базу", "Отмена"));
            Assert.Empty(Directory.GetFiles(Bases));

            // An empty name is refused with an error alert, which "OK" dismisses.
            Assert.Contains("ALERT \"Ошибка\" \"Нужно дать название базе!\"", Do("tap #2", "tap Создать базу", ""));
            Do("OK");
            Assert.Empty(Directory.GetFiles(Bases));

            // A valid name creates Фильмы.bm3 in Bases, makes it the active base in Settings.xml
            // and opens its empty list.
            var list = Do("tap #2", "tap Создать базу", "Фильмы", "show");
            Assert.Contains("База фильмов пуста.", list);
            Assert.Contains($"<ActiveBasePath>{path}</ActiveBasePath>", SettingsXml);
            using (var db = new SQLiteConnection(path))
            {
                var tables = db.QueryScalars<string>("SELECT name FROM sqlite_master WHERE type='table'");
                foreach (var table in new[] { "Movies", "Actors", "Countries", "Directed", "Genres", "Tags", "Located",
                    "LinksActors", "LinksCountries", "LinksDirected", "LinksGenres", "LinksTags", "LinksLocated" })
                    Assert.Contains(table, tables);
                // A new base comes with word tables already filled: 59 countries, 27 genres and
                // four storage places in this order.
                Assert.Equal(59, db.Table<Countries>().Count());
                Assert.Equal(27, db.Table<Genres>().Count());
                Assert.Equal(new[] { "HDD", "USB", "DVD", "Blu-ray Disc" }, db.Table<Located>().ToList().Select(l => l.Name));
            }

            Assert.Contains("База с таким названием уже есть, укажите другое.", Do("tap #2", "tap Создать базу", "Фильмы"));
            Do("OK");
            // The phone's storage ignores case, so this name is the same file.
            Assert.Contains("База с таким названием уже есть, укажите другое.", Do("tap #2", "tap Создать базу", "фильмы"));
            Do("OK");
            // After both duplicate attempts, only the first file exists.
            Assert.Single(Directory.GetFiles(Bases));
        }

        [Fact]
        public void SelectBasePageListsOpensLinksAndCopiesBases()
        {
            // Two local bases with different film counts are created, and the first is made
            // active.
            var first = MakeBase("Первая", new Film("Северный ветер", "2015"));
            var second = MakeBase("Вторая", new Film("Тихая гавань", "2008"), new Film("Дым", "2011"));
            WriteSettings(first);
            var sdcard = Android.OS.Environment.ExternalStorageDirectory.AbsolutePath;
            var linked = Path.Combine(sdcard, "Movies", "Связь.bm3");
            Directory.CreateDirectory(Path.GetDirectoryName(linked));
            // The copy on external storage is linked where it lies, while the copy in another
            // folder has to be copied in.
            File.Copy(second, linked, true);
            var outside = Path.Combine(Root, "elsewhere", "Копия.bm3");
            Directory.CreateDirectory(Path.GetDirectoryName(outside));
            File.Copy(first, outside, true);

            var page = Do("tap #2", "tap Открыть базу", "show");
            Assert.Contains("ListView listView_base (2 rows)", page);
            Assert.Contains("\\uf00c | Первая | Размер", page);

            // Choosing a file on external storage links it: it joins the list, and Settings.xml
            // gets a <bd> entry with its path.
            Assert.Contains("Связь | Размер", Do("tap #7", linked, "show"));
            Assert.Contains($"<bd>{linked}</bd>", SettingsXml);
            // An empty answer to the chooser adds nothing, so the list stays at three rows.
            Assert.Contains("(3 rows)", Do("tap #7", "", "show"));

            // A file outside storage is offered for copying. "Да" copies it byte for byte into
            // Bases under its own name.
            Assert.Contains("скопировать базу в память устройства?", Do("tap #7", outside));
            Assert.Contains("Копия | Размер", Do("Да", "show"));
            Assert.Equal(File.ReadAllBytes(outside), File.ReadAllBytes(Path.Combine(Bases, "Копия.bm3")));
            // The outside file now holds the second base's bytes, so copying it again meets a base
            // of the same name and asks whether to replace it.
            File.WriteAllBytes(outside, File.ReadAllBytes(second));
            Do("tap #7", outside, "Да");
            Assert.Contains("База с таким название уже есть, заменить?", phone.LastOutput);
            // "Нет" keeps the earlier copy unchanged.
            Do("Нет");
            Assert.Equal(File.ReadAllBytes(first), File.ReadAllBytes(Path.Combine(Bases, "Копия.bm3")));
            // With both answers "Да", the copy is replaced by the new bytes.
            Do("tap #7", outside, "Да", "Да");
            Assert.Equal(File.ReadAllBytes(second), File.ReadAllBytes(Path.Combine(Bases, "Копия.bm3")));

            // Row order is not fixed, so the row for Вторая is found by its position among the #5
            // rows.
            var rows = Do("show").Split('\n').Where(l => l.StartsWith("#5.")).ToList();
            var row = rows.FindIndex(l => l.Contains("Вторая"));
            // Opening a base shows its films and stores its path as the active one.
            var list = Do($"tap #5.{row}", "tap Открыть", "show");
            Assert.Contains("Label lbCountFilms \"2\"", list);
            Assert.Contains("Тихая гавань", list);
            Assert.Contains($"<ActiveBasePath>{second}</ActiveBasePath>", SettingsXml);

            // #10 creates a new base from this page, and the new base becomes active; a name
            // differing only in case is then refused.
            Do("tap #2", "tap Открыть базу", "tap #10", "Новая");
            Assert.True(File.Exists(Path.Combine(Bases, "Новая.bm3")));
            Assert.Contains("\\uf00c | Новая | Размер", Do("show"));
            Assert.Contains("База с таким названием уже есть, укажите другое.", Do("tap #10", "новая"));
        }

        [Fact]
        public void DeleteUnlinksALinkedBaseAndDeletesALocalOneAfterAsking()
        {
            var local = MakeBase("Местная");
            var linked = Path.Combine(Android.OS.Environment.ExternalStorageDirectory.AbsolutePath, "Movies", "Связь.bm3");
            Directory.CreateDirectory(Path.GetDirectoryName(linked));
            File.Copy(local, linked, true);
            // Settings are rewritten so the linked copy is listed and is also the active base in
            // place of the local one.
            File.WriteAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Settings.xml"),
                SettingsXml.Replace("<ListBD />", $"<ListBD><bd>{linked}</bd></ListBD>").Replace(local, linked));

            // Deleting a linked row only unlinks it: the file stays and its <bd> entry goes.
            // Because it was active, the active path is cleared.
            Do("tap #2", "tap Открыть базу", "tap #5.1", "tap Удалить");
            Assert.True(File.Exists(linked));
            Assert.DoesNotContain("<bd>", SettingsXml);
            Assert.Contains("<ActiveBasePath></ActiveBasePath>", SettingsXml);
            Assert.Contains("(1 rows)", Do("show"));

            // The local base is made active; deleting it clears the active base in the saved settings too.
            Do("tap #5.0", "tap Открыть", "tap #2", "tap Открыть базу");
            // A local base asks before it is deleted, and "Отмена" keeps the file.
            Assert.Contains("Вы действительно хотите удалить эту базу с устройства?", Do("tap #5.0", "tap Удалить"));
            Do("Отмена");
            Assert.True(File.Exists(local));
            // Confirming removes the file and leaves the empty-list message.
            var page = Do("tap Удалить", "Удалить", "show");
            Assert.False(File.Exists(local));
            Assert.Contains("<ActiveBasePath></ActiveBasePath>", SettingsXml);
            Assert.Contains("Список баз BoxMovies пуст.", page);
        }

        [Fact]
        public void MenuFooterShowsTheActiveBaseNameSizeAndFilmCount()
        {
            // The footer shows the base name and its file size as formatted by
            // Data.NumToStringFormat, and then the film count.
            var path = MakeBase("Фильмы", new Film("Северный ветер", "2015"), new Film("Тихая гавань", "2008"), new Film("Дым", "2011"));
            var menu = Do("tap #2", "show");
            Assert.Contains($"Label infoOpenBase \"Фильмы / {Data.NumToStringFormat(new FileInfo(path).Length)}\"", menu);
            Assert.Contains("Label infoCountFilms \"3\"", menu);
        }
    }
}
