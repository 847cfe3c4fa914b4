/*
 * Shows a modal page that scrapes a film's stills or posters from one of several sites, downloads
 * each image and lets the user pick some to copy into AddEditPage. The constructor sizes the grid
 * and calls LoadImageFilm, which reads the gallery HTML on a worker task, extracts up to 100 image
 * URLs on the main thread and hands them to DownloadFrames. DownloadFrames starts one WebClient
 * per URL, and each successful completion adds a bindable Frame to the static collection and
 * stores the image bytes in the static framesDict under a generated key. The loadFrame flag is
 * cleared by closing or saving, which stops further downloads, and btnAddSave_Clicked copies the
 * checked entries into AddEditPage's collection and dictionary.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Net;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using Xamarin.Essentials;
using System.Linq;
using System.Runtime.CompilerServices;
using System.ComponentModel;

namespace BoxMovies.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LoadFramePage : ContentPage
    {
        /// <summary>
        /// Density converts device-independent units to pixels; thumbnails are resized to
        /// heightFrame times this value.
        /// </summary>
        private double density = DeviceDisplay.MainDisplayInfo.Density;
        /// <summary>
        /// Read once when the page object is built, so the column count reflects the main page
        /// width at that moment.
        /// </summary>
        private double screenWidth = Application.Current.MainPage.Width;
        /// <summary>
        /// Static, so it is shared by every instance of the page; keys come from
        /// MyControl.uniqueKeyForDictionary, and values are the processed full-size image bytes
        /// looked up by Frame_Tapped and btnAddSave_Clicked.
        /// </summary>
        public static Dictionary<string, byte[]> framesDict = new Dictionary<string, byte[]>();
        /// <summary>
        /// Bindable item for one downloaded image in cvFrames; Load marks it as still processing,
        /// Key links it to framesDict, and Check records the user's selection.
        /// </summary>
        private class Frame : INotifyPropertyChanged
        {
            private string key;
            private ImageSource imgThumb;
            private bool load;
            private bool check;
            private bool checkVisible;

            /// <summary>
            /// Plain property without change notification; it is set before the item is added to
            /// the collection, so the view reads the assigned value.
            /// </summary>
            public double Height { get; set; }
            public string Key
            {
                get => key;
                // Each setter raises PropertyChanged only when the value actually differs, so
                // assigning the same value again causes no UI update.
                set { if (key != value) { key = value; OnPropertyChanged(nameof(Key)); } }
            }
            public ImageSource ImgThumb
            {
                get => imgThumb;
                set { if (imgThumb != value) { imgThumb = value; OnPropertyChanged(nameof(ImgThumb)); } }
            }
            public bool Load
            {
                get => load;
                set { if (load != value) { load = value; OnPropertyChanged(nameof(Load)); } }
            }
            public bool Check
            {
                get => check;
                set { if (check != value) { check = value; OnPropertyChanged(nameof(Check)); } }
            }
            public bool CheckVisible
            {
                get => checkVisible;
                set { if (checkVisible != value) { checkVisible = value; OnPropertyChanged(nameof(CheckVisible)); } }
            }
            public event PropertyChangedEventHandler PropertyChanged;
            public void OnPropertyChanged([CallerMemberName] string prop = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
            }
        }
        /// <summary>
        /// Replaced with a new collection on every DownloadFrames call and read by
        /// btnAddSave_Clicked, which returns early if no run has created it yet.
        /// </summary>
        static ObservableCollection<Frame> frame { get; set; }
        /// <summary>
        /// Default thumbnail row height in units; only the kinonews.ru poster layout recalculates
        /// it.
        /// </summary>
        double heightFrame = 120;
        public LoadFramePage(string siteName, string url)
        {
            InitializeComponent();
            NavigationPage.SetHasNavigationBar(this, false);
            if (siteName == "kinonews.ru (постеры)")
            {
                // Posters get as many columns of at least 120 units as fit, and the height is 1.5
                // times the column width. For example, a width of 390 gives 3 columns and
                // heightFrame 1.5 × 130 = 195, while a width under 120 gives 0 columns, which is
                // forced to 1.
                int column = (int)Math.Floor(screenWidth / 120);
                if (column == 0) { column = 1; };
                heightFrame = (1.5) * (screenWidth / column);
                cvFrames.ItemsLayout = new GridItemsLayout(column, ItemsLayoutOrientation.Vertical);
            }
            LoadImageFilm(siteName, url);
        }
        private async void ClosePage_Tapped(object sender, EventArgs e)
        {
            // Clearing the flag makes the download loop and the per-client progress handlers stop
            // before the page is removed.
            loadFrame = false;
            await Navigation.PopModalAsync();
        }

        //Просмотр кадра
        private async void Frame_Tapped(object sender, EventArgs e)
        {
            // The tapped Image's AutomationId carries the framesDict key, so that key must already
            // be in framesDict or the indexer throws.
            string key = (sender as Image).AutomationId;
            // ShowFramePage receives a one-entry dictionary holding only the tapped image rather
            // than the whole shared dictionary.
            Dictionary<string, byte[]> tappedFrame = new Dictionary<string, byte[]>();
            tappedFrame.Add(key, framesDict[key]);
            await Navigation.PushModalAsync(new ShowFramePage(tappedFrame, key), false);
        }

        //Индикатор состояния
        private void LoadProgress(bool status)
        {
            // While running, the save button is disabled and the status label uses the smaller
            // font; stopping re-enables the button and uses font size 20.
            aiStatus.IsRunning = status;
            btnAddSave.IsEnabled = status != true;
            if (aiStatus.IsRunning == true)
            {
                lbStatus.FontSize = 12;
            }
            else
            {
                lbStatus.FontSize = 20;
            }
        }

        //Загружаем доступные для скачивания кадры
        private void LoadImageFilm(string site, string url)
        {
            // Caps each site's result list: the counter is incremented before the check, so the
            // 101st match breaks out and at most 100 URLs are kept.
            int limit = 100;
            switch (site)
            {
                case "kinorium.com (кадры)":
                case "kinorium.com (постеры)":
                    Task.Factory.StartNew(() =>
                    {
                        // The kinorium branches build their page address from Data.UrlFilm, not
                        // from the url argument.
                        string urlK = Data.UrlFilm + "gallery/";
                        if (site == "kinorium.com (постеры)")
                        {
                            urlK = Data.UrlFilm + "gallery/poster/";
                        }
                        (string html, HttpWebResponse response) = Data.ReadUrlPage(urlK, System.Text.Encoding.GetEncoding("utf-8"));
                        // Parsing is posted to the main thread because DownloadFrames sets the binding
                        // context and the progress bar.
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            // Keeps only the HTML after the opening of the gallery wrapper div, so
                            // data-photo attributes before it are not matched; if the wrapper is
                            // absent, the group is empty and no URLs are found.
                            html = Regex.Match(html, "<div class=\"gallery_wra.+?\">(.+)", RegexOptions.Singleline).Groups[1].ToString();
                            Match photoMatch = Regex.Match(html, "data-photo='(.+?)'");
                            List<string> list = new List<string>();
                            int count = 0;
                            // Each loop follows NextMatch until a match fails, so the URLs keep
                            // their page order.
                            while (photoMatch.Groups[1].Success)
                            {
                                count += 1;
                                if (count > limit) { break; };
                                list.Add(photoMatch.Groups[1].ToString().Trim());
                                photoMatch = photoMatch.NextMatch();
                            }
                            DownloadFrames(list);
                        });
                    });
                    break;

                case "kinopoisk.ru":
                    Task.Factory.StartNew(() =>
                    {
                        string urlK = "https://www.kinopoisk.ru";
                        string idKino = Regex.Match(Data.UrlFilm, @".+(series|film)/(.+)").Groups[2].ToString().Replace("/", "").Trim();
                        urlK = urlK + "/film/" + idKino + "/stills/";
                        (string html, _) = Data.ReadUrlPage(urlK, System.Text.Encoding.GetEncoding("utf-8"));
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            Match imageMatch = Regex.Match(html, "__typename\":\"Image\",\".+?\":\"(.+?)\"");
                            List<string> list = new List<string>();
                            int count = 0;
                            while (imageMatch.Groups[1].Success)
                            {
                                count += 1;
                                if (count > limit) { break; };
                                // The captured value has no scheme, so "https:" is prepended and
                                // "/orig" appended to form the requested image address.
                                list.Add("https:" + imageMatch.Groups[1].ToString().Trim() + "/orig");
                                imageMatch = imageMatch.NextMatch();
                            }
                            DownloadFrames(list);
                         });
                    });
                    break;

                 case "imdb.com":
                     Task.Factory.StartNew(() =>
                     {
                         (string htmlF, _) = Data.ReadUrlPage(url, System.Text.Encoding.GetEncoding("utf-8"));
                         // The title id is the first "title/…/" segment found in the fetched page
                         // and is used to build the mediaviewer URL.
                         Match idRegex = Regex.Match(htmlF, @"title/(.+?)/");
                         (string html, _) = Data.ReadUrlPage("http://www.imdb.com/title/" + idRegex.Groups[1].ToString().Trim() + "/mediaviewer/", System.Text.Encoding.GetEncoding("utf-8"));
                         Device.BeginInvokeOnMainThread(() =>
                         {
                             Match imageMatch = Regex.Match(html, "\"node\":{\"id\":\".+?\",\"url\":\"(.+?)\"");
                             List<string> list = new List<string>();
                             int count = 0;
                             while (imageMatch.Groups[1].Success)
                             {
                                 count += 1;
                                 if (count > limit) { break; };
                                 list.Add(imageMatch.Groups[1].ToString().Trim());
                                 imageMatch = imageMatch.NextMatch();
                             }
                             DownloadFrames(list);
                         });
                     }); 
                     break;

                case "kinonews.ru (кадры)":
                case "kinonews.ru (постеры)":
                    Task.Factory.StartNew(() =>
                    {
                        (string htmlF, _) = Data.ReadUrlPage(url, System.Text.Encoding.GetEncoding(1251));
                        // The link to the full gallery is found by its anchor text, which differs
                        // between the stills and posters variants; the relative href is then
                        // prefixed with the site host.
                        string urlK = "<div class=\"pers-all\"><a href=\"(.+?)\">Все кадры";
                        if (site == "kinonews.ru (постеры)")
                        {
                            urlK = "<div class=\"pers-all\"><a href=\"(.+?)\">Все постеры";
                        }
                        urlK = Regex.Match(htmlF, urlK).Groups[1].ToString().Trim();
                        urlK = "https://www.kinonews.ru" + urlK;
                        (string html, _) = Data.ReadUrlPage(urlK, System.Text.Encoding.GetEncoding(1251));
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            Match imageMatch = Regex.Match(html, "<div class=\"main_movies\"><a.+?><img src=\"(.+?)\"");
                            List<string> list = new List<string>();
                            int count = 0;
                            while (imageMatch.Groups[1].Success)
                            {
                                count += 1;
                                if (count > limit) { break; };
                                // Removing every "thumbs/" from the thumbnail src gives the
                                // full-size image path before the host is prepended.
                                list.Add("https://www.kinonews.ru" + Regex.Replace(imageMatch.Groups[1].ToString().Trim(), "thumbs/", ""));
                                imageMatch = imageMatch.NextMatch();
                            }
                            DownloadFrames(list);
                        });
                    });
                    break;
                // Unknown site names start no request, so the collection and progress bar are left
                // untouched.
                default:
                    break;
            }
        }       

        //загружаем миниатюры и полноразмерные изображения с указанного сайта
        bool loadFrame;
        private void DownloadFrames(List<string> list)
        {
            // Set before any download starts so that an earlier close does not block this run;
            // closing or saving sets it back to false.
            loadFrame = true;
            // A fresh collection replaces the static one and is bound to cvFrames, so results from
            // an earlier run are not shown.
            frame = new ObservableCollection<Frame>();
            cvFrames.BindingContext = frame;
            progress.Progress = 0;
            // An empty list shows a three-second message and stops the status indicator at once,
            // since no completion handler would run.
            if (list.Count == 0)
            {
                DependencyService.Get<IOsAndroid>().ShowMessage("Кадры фильма не найдены.", 3000);
                LoadProgress(false);
                return;
            }
            // Each completion, successful or failed, advances the bar by this share; with 4 URLs,
            // every finished download adds 0.25. Cancelled downloads return before the increment.
            double progressStep = 1.0 / list.Count;
            int count = list.Count;
            foreach (string urlImg in list)
            {
                // Checked once per URL, so clearing loadFrame stops new clients from starting,
                // while those already running are cancelled through their progress handler.
                if (!loadFrame) { return; };
                //Задание Download
                WebClient client = new WebClient();
                client.DownloadDataAsync(new Uri(urlImg));
                client.DownloadProgressChanged += (o, e) =>
                {
                    //прерывание в обработке при смене страницы (вспомогательный метод для DownloadProgressChanged)
                    if (!loadFrame) { client.CancelAsync(); };
                };
                // Completion runs once per client and disposes it first; a cancelled download adds
                // nothing to the collection.
                client.DownloadDataCompleted += async (o, e) =>
                {
                    client.Dispose();
                    //прерывание в обработке при смене страницы (вспомогательный метод для DownloadProgressChanged)
                    if (e.Cancelled) { return; };
                    if (e.Error == null)
                    {
                        //Предварительное задание bind
                        Frame bind = new Frame();
                        // A placeholder item with Load true is added right away, so the grid gains
                        // a slot for each finished download in completion order, not list order.
                        bind.Load = true;
                        bind.CheckVisible = false;
                        bind.Height = heightFrame;
                        frame.Add(bind);
                        await Task.Factory.StartNew(() => 
                        {
                            // Heavy image work runs on a worker task: the result of
                            // Byte.CompressImageByte becomes the stored full image, and a copy
                            // resized to heightFrame × density pixels becomes the thumbnail.
                            byte[] data = Byte.CompressImageByte(e.Result.ToArray());
                            //миниатюра
                            (byte[] img, _, _) = Byte.ResizeImage(data, 0, (float)heightFrame * (float)density);
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                //Coxpаняем файл и проставляем в закладке изображение и заменяем индикатор
                                string keyDictionary = MyControl.uniqueKeyForDictionary(framesDict, "frame");
                                // The entry is stored before the item's Key is set and its flags
                                // switch from loading to checkable.
                                framesDict.Add(keyDictionary, data);
                                bind.Check = false;
                                bind.CheckVisible = true;
                                bind.Load = false;
                                bind.Key = keyDictionary;
                                // If resizing returned no bytes, the item still gets its key and
                                // becomes checkable but shows no thumbnail.
                                if (img != null)
                                { 
                                    // The factory lambda creates a new MemoryStream over the same
                                    // array each time the image source is read.
                                    bind.ImgThumb = ImageSource.FromStream(() => new System.IO.MemoryStream(img));
                                }
                            });
                        });
                    }
                    //гистограмма выполнения
                    progress.Progress = progress.Progress + progressStep;
                    count--;
                };
            }        
        }      
        private async void btnAddSave_Clicked(object sender, EventArgs e)
        {
            // Stops pending downloads before copying, so items still loading are not added to by
            // this page afterwards.
            loadFrame = false;
            if (frame == null) { return; };
            foreach (Frame v in frame)
            {
                // Only checked items are copied, and each gets a new key from
                // AddEditPage.framesDict so it cannot collide with keys already there.
                if (v.Check == true)
                {
                    //вычисляем размер фрейма
                    //Если высота миниатюры больше ее ширины, то ширина фрейма берется по ширине миниатюры
                    double frameWidth = AddEditPage.frameWidth;
                    (byte[] img, float width, float height) = Byte.ResizeImage(framesDict[v.Key], 0, 100 * (float)density);
                    if (height > width)
                    {
                        frameWidth = (width / density);
                    }
                    //создаем ключ в главном словаре
                    string keyDictionary = MyControl.uniqueKeyForDictionary(AddEditPage.framesDict, "frame");
                    //создаем фрейм
                    AddEditPage.Frame bind = new AddEditPage.Frame();
                    bind.Check = false;
                    bind.CheckVisible = true;
                    bind.Load = false;
                    bind.Key = keyDictionary;
                    bind.ImgThumb = ImageSource.FromStream(() => new System.IO.MemoryStream(img));
                    bind.Width = frameWidth;
                    AddEditPage.frame.Add(bind);
                    //добавляем в основной словарь
                    AddEditPage.framesDict.Add(keyDictionary, framesDict[v.Key]);                        
                }
            }            
            // Closes the modal after all checked items have been added to AddEditPage.frame.
            await Navigation.PopModalAsync();
        }
    }
}
