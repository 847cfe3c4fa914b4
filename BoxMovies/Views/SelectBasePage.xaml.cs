/*
 * Lists the .bm3 movie bases the app knows about and lets the user open, add, create or remove
 * them. The list is rebuilt from two sources: files in the local folder SettingApp.localPath, and
 * outside paths saved in SettingApp.ListBD. Each change to SettingApp, such as the active base
 * path or the linked list, is saved with SettingApp.Save() and followed by a LoadListBase reload.
 * Three panels share the screen: slInfo for an empty list, slBaseCopy while a copy runs, and
 * listView_base. Row buttons slide by stepping BaseFile offsets from worker tasks, and bindings
 * follow each step through PropertyChanged.
 */
using BoxMovies.Views;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BoxMovies.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SelectBasePage : ContentPage
    {
        /// <summary>
        /// Row model for listView_base. Name, Size, Path and Active raise no change events, so they
        /// only matter when the row is built; only the three button properties notify the bound
        /// view.
        /// </summary>
        public class BaseFile : INotifyPropertyChanged
        {
            public string Name { get; set; }
            public string Size { get; set; }
            public string Path { get; set; }
            public bool Active { get; set; }

            private bool btnGridVis;
            /// <summary>
            /// True for the row whose button grid is shown. listView_base_ItemSelected looks up the
            /// first row with this set and hides it before showing the newly selected row's grid.
            /// </summary>
            public bool BtnGridVis { get => btnGridVis; set { if (btnGridVis != value) { btnGridVis = value; OnPropertyChanged("BtnGridVis"); } } }

            private int btnGridTr;
            /// <summary>
            /// Slide offset of the button grid, from 0 to 100. Opening steps it 100, 99 … 1;
            /// closing steps it 0, 2 … 98, then sets it back to 100 as it hides the grid.
            /// </summary>
            public int BtnGridTr { get => btnGridTr; set { if (btnGridTr != value) { btnGridTr = value; OnPropertyChanged("BtnGridTr"); } } }

            private int btnOpenTr;
            /// <summary>
            /// Slide offset of the Open button, which rests at 0 or 100. The pan handler only
            /// starts an animation from one of these two ends.
            /// </summary>
            public int BtnOpenTr { get => btnOpenTr; set { if (btnOpenTr != value) { btnOpenTr = value; OnPropertyChanged("BtnOpenTr"); } } }

            public event PropertyChangedEventHandler PropertyChanged;
            public void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName]string prop = null)
            {
                // With no subscriber the event field is null, so the check avoids invoking a null
                // delegate.
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs(prop));
            }
        }
        /// <summary>
        /// Static, so every page instance shares it. LoadListBase replaces it with a new collection
        /// each time, so an older reference stops tracking the list.
        /// </summary>
        public static ObservableCollection<BaseFile> baseFiles { get; set; }

        public SelectBasePage()
        {
            InitializeComponent();
            NavigationPage.SetHasNavigationBar(this, false);

            // Start state: the list is shown, and the empty-list notice and the copy progress
            // panel are hidden.
            slInfo.IsVisible = false;
            slBaseCopy.IsVisible = false;
            listView_base.IsVisible = true;

            LoadListBase();
        }

        /// <summary>
        /// Rebuilds the whole list from scratch: local .bm3 files first, then linked paths. A
        /// linked path whose file no longer exists is skipped but stays in SettingApp.ListBD.
        /// </summary>
        private void LoadListBase()
        {
            // Local rows get a fixed device-memory label; linked rows get their parent folder
            // name, so /sdcard/Movies/home.bm3 shows "/ Movies" and the name "home".
            void addListBase(string path, bool local)
            {
                string loc = "/ Память устройства";
                if (!local)
                {
                    loc = "/ " + Path.GetFileName(Path.GetDirectoryName(path));
                }
                bool act = false;
                // Plain ordinal string comparison, so the row is marked active only on an exact
                // match with the saved path.
                if (path == SettingApp.ActiveBasePath)
                {
                    act = true;
                }
                BaseFile bf = new BaseFile
                {
                    Name = Path.GetFileName(path).Replace(".bm3", ""),
                    Size = $"Размер {Data.NumToStringFormat(new FileInfo(path).Length)} {loc}",
                    Path = path,
                    BtnGridVis = false,
                    BtnGridTr = 100,
                    BtnOpenTr = 0,
                    Active = act
                };
                baseFiles.Add(bf);
            }
            baseFiles = new ObservableCollection<BaseFile>();
            // The collection is new on every call, so the list must be bound to it again or it
            // keeps showing the old rows.
            listView_base.BindingContext = baseFiles;
            // Makes sure the folder exists before Directory.GetFiles reads it; GetFiles would
            // throw on a missing folder.
            if (!Directory.Exists(SettingApp.localPath))
            {
                Directory.CreateDirectory(SettingApp.localPath);
            }
            foreach (string s in Directory.GetFiles(SettingApp.localPath))
            {
                // The extension check is case-sensitive, so a file named X.BM3 is not listed.
                if (Path.GetExtension(s) == ".bm3") addListBase(s, true);
            }
            foreach (string p in SettingApp.ListBD)
            {
                if (File.Exists(p)) addListBase(p, false);
            }
            if (baseFiles == null || baseFiles.Count == 0)
            {
                slInfo.IsVisible = true;
                return;
            }
            else
            {
                slInfo.IsVisible = false;
            }
        }

        private async void OpenBase_Clicked(object sender, EventArgs e)
        {
            // Ignored while a copy runs, so a second copy cannot start over the first.
            if (slBaseCopy.IsVisible)
            {
                return;
            }
            await OpenBase();
        }

        /// <summary>
        /// A picked .bm3 file that exists at its full path is linked where it is. Otherwise, after
        /// the user agrees, its stream is copied into the local folder under the picked name.
        /// </summary>
        private async Task OpenBase()
        {
            void addOpenListBase(string path)
            {
                // Adds the path only if it is not linked yet, and saves and reloads only in that
                // case.
                if (SettingApp.ListBD.FirstOrDefault(l => l == path) == null)
                {
                    SettingApp.ListBD.Add(path);
                    SettingApp.Save();
                    LoadListBase();
                }
            }
            (string fullName, string name, Stream stream) file = await FilePicker.OpenFile("application/octet-stream");
            // The picked file's stream is closed when this method ends, whatever it did with it.
            using var pickedStream = file.stream;
            // A null stream ends the method without changing anything.
            if (file.stream != null)
            {
                if (Path.GetExtension(file.fullName) == ".bm3")
                {
                    // If the returned full name is not an existing file path, the base cannot be
                    // linked and is offered for copying instead.
                    if (File.Exists(file.fullName))
                    {
                        addOpenListBase(file.fullName);
                    }
                    else
                    {
                        if (await DisplayAlert("Информация", "Эту базу не открыть с этого носителя, скопировать базу в память устройства?", "Да", "Нет"))
                        {
                            string path = Path.Combine(SettingApp.localPath, file.name);
                            // A local base with the same name is overwritten only after a second
                            // confirmation.
                            if (File.Exists(path))
                            {
                                if (!await DisplayAlert("Информация", "База с таким название уже есть, заменить?", "Да", "Нет")) return;
                            }

                            // Showing slBaseCopy also blocks OpenBase_Clicked and NewBase_Tapped
                            // until the copy ends.
                            slInfo.IsVisible = false;
                            listView_base.IsVisible = false;
                            slBaseCopy.IsVisible = true;
                            try
                            {
                                // The copy runs on a worker thread. FileMode.Create truncates any
                                // existing file, and the view updates are sent back to the main
                                // thread because they touch UI elements.
                                await Task.Factory.StartNew(() =>
                                {
                                    using (FileStream fileStream = new FileStream(path, FileMode.Create))
                                    {
                                        file.stream.CopyTo(fileStream);
                                    }
                                    Device.BeginInvokeOnMainThread(() =>
                                    {
                                        slInfo.IsVisible = false;
                                        slBaseCopy.IsVisible = false;
                                        listView_base.IsVisible = true;

                                        LoadListBase();
                                    });
                                });
                            }
                            catch (Exception ex)
                            {
                                // An exception thrown in the task comes back at the await. The
                                // partial file is deleted so that a cut-short copy is not listed,
                                // and a "Disk full" message is swapped for a readable one.
                                string err = ex.Message;
                                if (err.Contains("Disk full")) err = "В устройстве нет места!";
                                if (File.Exists(path)) File.Delete(path);
                                slInfo.IsVisible = false;
                                slBaseCopy.IsVisible = false;
                                listView_base.IsVisible = true;
                                LoadListBase();
                                DependencyService.Get<IOsAndroid>().ShowMessage($"Произошла ошибка! {err}", 3000);
                            }
                            
                        }
                    }
                }
            }

        }
        private async void CloseBasePage_Clicked(object sender, EventArgs e)
        {
            await Navigation.PopModalAsync();
        }

        /// <summary>
        /// The selected row becomes the active base. Settings are saved, the page closes and the
        /// film list refreshes even when no row is selected.
        /// </summary>
        private void itemOpen_Tapped(object sender, EventArgs e)
        {
            BaseFile item = listView_base.SelectedItem as BaseFile;
            if (item != null)
            {
                SettingApp.ActiveBasePath = item.Path;
            }
            SettingApp.Save();
            Navigation.PopModalAsync();
            DetailPage.Instance.ShowListFilms();
        }
        /// <summary>
        /// A linked base is only unlinked and its file stays on disk. A local base is deleted from
        /// disk after confirmation. In both cases, removing the active base clears
        /// SettingApp.ActiveBasePath and refreshes the film list.
        /// </summary>
        private async void itemRemove_Tapped(object sender, EventArgs e)
        {
            BaseFile item = listView_base.SelectedItem as BaseFile;
            if (item == null) return;

            void updateOpen(string path)
            {
                if (path == SettingApp.ActiveBasePath)
                {
                    SettingApp.ActiveBasePath = "";
                    DetailPage.Instance.ShowListFilms();
                }
            }
            string linkedPath = SettingApp.ListBD.FirstOrDefault(i => i == item.Path);
            if (linkedPath != null)
            {
                SettingApp.ListBD.Remove(linkedPath);
                baseFiles.Remove(item);
                updateOpen(linkedPath);
                SettingApp.Save();
            }
            else if (File.Exists(item.Path))
            {
                if (!await DisplayAlert("Информация", "Вы действительно хотите удалить эту базу с устройства?", "Удалить", "Отмена")) return;
                File.Delete(item.Path);
                baseFiles.Remove(item);
                updateOpen(item.Path);
                SettingApp.Save();
            }
            if (baseFiles != null && baseFiles.Count == 0)
            {
                slInfo.IsVisible = true;
            }
        }

        /// <summary>
        /// Swipe right more than 50 px slides Open away to reveal Delete; swipe left more than 50 px
        /// brings Open back. The BtnOpenTr checks stop a swipe that is already at its end position
        /// from restarting the animation.
        /// </summary>
        private void PanGestureRecognizer_PanUpdated(object sender, PanUpdatedEventArgs e)
        {
            // Acts on the currently selected row.
            BaseFile row = listView_base.SelectedItem as BaseFile;
            if (row == null) return;

            int swipeThreshold = 50;
            // Example: TotalX of -60 with BtnOpenTr at 100 counts the offset 100, 99 … 1 and ends
            // at 0.
            if (e.TotalX < swipeThreshold * -1 & row.BtnOpenTr == 100)
            {
                // Each step sleeps about 1 ms on a worker thread, and each setter call raises
                // PropertyChanged from that thread.
                Task.Factory.StartNew(() =>
                {
                    for (int i = 0; i < 100; i++)
                    {
                        row.BtnOpenTr = 100 - i;
                        System.Threading.Thread.Sleep(1);
                    }
                    row.BtnOpenTr = 0;
                });
            }
            else if (e.TotalX > swipeThreshold & row.BtnOpenTr == 0)
            {
                Task.Factory.StartNew(() =>
                {
                    for (int i = 0; i < 100; i++)
                    {
                        row.BtnOpenTr = i;
                        System.Threading.Thread.Sleep(1);
                    }
                    row.BtnOpenTr = 100;
                });
            }
        }

        private async void listView_base_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            BaseFile row = listView_base.SelectedItem as BaseFile;
            if (row == null) return;

            // Closing the previous row is awaited before the new row opens, so the two slides run
            // one after the other.
            BaseFile openRow = baseFiles.Where(i => i.BtnGridVis).FirstOrDefault();
            if (openRow != null)
            {
                await Task.Factory.StartNew(() =>
                {
                    for (int i = 0; i < 50; i++)
                    {
                        openRow.BtnGridTr = i * 2;
                        System.Threading.Thread.Sleep(1);
                    }
                    openRow.BtnGridVis = false;
                    openRow.BtnGridTr = 100;
                    openRow.BtnOpenTr = 0;
                });
            }
            await Task.Factory.StartNew(() =>
            {
                // Resets to the resting values first, so the grid appears at offset 100 and then
                // slides to 1.
                row.BtnGridTr = 100;
                row.BtnOpenTr = 0;
                row.BtnGridVis = true;
                for (int i = 0; i < 100; i++)
                {
                    row.BtnGridTr = 100 - i;
                    System.Threading.Thread.Sleep(1);
                }
            });
        }

        private async void NewBase_Tapped(object sender, EventArgs e)
        {
            if (slBaseCopy.IsVisible)
            {
                return;
            }
            if (!Directory.Exists(SettingApp.localPath))
            {
                Directory.CreateDirectory(SettingApp.localPath);
            }

            // A null result means the prompt was cancelled. A maxLength of -1 puts no limit on the
            // name's length.
            string name = await Application.Current.MainPage.DisplayPromptAsync("Создание базы", "Укажите название базы", "Создать", "Отмена", null, -1, null, "");
            if (name != null)
            {
                if (name.Length == 0)
                {
                    await DisplayAlert("Ошибка", "Нужно дать название базе!", "OK");
                    return;
                }
                // The new file goes straight into the local folder with the .bm3 extension added.
                string path = Path.Combine(SettingApp.localPath, $"{name}.bm3");
                // Case-insensitive match against listed paths, as the device's storage ignores case.
                if (Directory.GetFiles(SettingApp.localPath).FirstOrDefault(i => string.Equals(i, path, StringComparison.OrdinalIgnoreCase)) != null)
                {
                    await DisplayAlert("Ошибка", "База с таким названием уже есть, укажите другое.", "OK");
                    return;
                }
                // The new base becomes the active one at once, then the list and the film list are
                // reloaded.
                Base.Create(path);
                SettingApp.ActiveBasePath = path;
                SettingApp.Save();
                LoadListBase();
                DetailPage.Instance.ShowListFilms();
            }
        }
    }
}
