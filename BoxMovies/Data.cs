/*
 * Holds app-wide static state for web access and offers three helpers: a blocking HTML page fetch,
 * screen coordinates summed from layout offsets, and byte-count formatting. ReadUrlPage sends a
 * browser-like request with the shared UserAgent and cookie container. It then waits until the
 * response callback fills in the page text.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Net;
using System.IO;
using Xamarin.Forms;
using Xamarin.Essentials;

namespace BoxMovies
{
	internal class Data
	{
		public static string VersionApp()
		{
			return VersionTracking.CurrentVersion;
		}

		public static bool captchaOK = false;
		public static string UserAgent = @"Mozilla/5.0 (Windows NT 10.0; WOW64; rv:53.0) Gecko/20100101 Firefox/53.0";
		public static string UrlFilm = "";
		public static int SelectFilmID = 0;
		public static CookieContainer cookies;

		public static (string html, HttpWebResponse resp) ReadUrlPage(string urlPage, Encoding enc)
		{
			string html = "";
			HttpWebResponse response = null;
			// The unstarted task's lambda captures html and response, so it returns whatever the
			// callback stored before starting it; Result blocks the caller until that happens.
			var taskHtmlPage = new Task<(string html, HttpWebResponse response)>(() =>
			{
				return (html, response);
			});

			// A URL with no "http" anywhere in it returns ("", null) at once, and no request is
			// sent.
			if (!urlPage.Contains("http"))
			{
				taskHtmlPage.Start();
				return taskHtmlPage.Result;
			}

			string host = new Uri(urlPage).Host;

			HttpWebRequest requestGetPage = (HttpWebRequest)WebRequest.Create(urlPage);
			requestGetPage.UserAgent = UserAgent;
			requestGetPage.Host = host;
			requestGetPage.Accept = "text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8";
			requestGetPage.ContentType = "application/x-www-form-urlencoded";
			requestGetPage.Referer = "https://" + host;
			requestGetPage.KeepAlive = true;
			requestGetPage.CookieContainer = cookies;
			requestGetPage.AutomaticDecompression = DecompressionMethods.GZip;
			requestGetPage.Timeout = 20 * 1000;//таймаут 20сек
			WebHeaderCollection myWebHeaderCollection = requestGetPage.Headers;
			myWebHeaderCollection.Add("Accept-Language", "ru-RU,ru;q=0.8,en-US;q=0.5,en;q=0.3");
			myWebHeaderCollection.Add("Upgrade-Insecure-Requests", "1");
			myWebHeaderCollection.Add("Cache-Control", "max-age=0");

			var asyncResult = requestGetPage.BeginGetResponse(result =>
			{
				try
				{
					response = ((HttpWebRequest)result.AsyncState).EndGetResponse(result) as HttpWebResponse;
					var reader = new StreamReader(response.GetResponseStream(), enc);
					html = reader.ReadToEnd();
					reader.Close();
					reader.Dispose();
				}
				catch { }

				// The task is started after the try/catch, so the waiting caller is released even
				// when the request or the read fails, and html is then left empty.
				taskHtmlPage.Start();
			}, requestGetPage);//end GetResponse

			// Timeout bounds only synchronous requests, so the wait for this one is bounded here: an
			// aborted request ends in the callback with no response.
			if (!asyncResult.AsyncWaitHandle.WaitOne(requestGetPage.Timeout))
				requestGetPage.Abort();
			return taskHtmlPage.Result;
		}

		//получает Xамарин.Формс X,Y координаты
		public static (double, double) GetScreenCoordinates(VisualElement view)
		{
			double TotalX = view.X;
			double TotalY = view.Y;
			// Adds the view's X,Y to those of each ancestor up to, but not including, App: a view
			// at (10,5) in a layout at (0,100) on a page at (0,0) gives (10,105). Every ancestor
			// below App must be a VisualElement, or the cast throws.
			if (view.Parent.GetType() != typeof(App))
			{
				var parent = (VisualElement)view.Parent;
				while (parent != null)
				{
					TotalX += parent.X;
					TotalY += parent.Y;

					if (parent.Parent.GetType() == typeof(App))
					{
						parent = null;
					}
					else
					{
						parent = (VisualElement)parent.Parent;
					}
				}
			}
			return (TotalX, TotalY);
		}

		public static string NumToStringFormat(double len)
		{
			string[] sizes = { "Б", "КБ", "МБ", "ГБ" };
			int order = 0;
			// Divides by 1024 until the value is below 1024 or the last unit is reached: 1536
			// gives order 1 and 1.5, printed as "1.5 КБ" with the current culture's decimal
			// separator.
			while (len >= 1024 && order < sizes.Length - 1)
			{
				order++;
				len = len / 1024;
			}
			return String.Format("{0} {1}", Math.Round(len, 2), sizes[order]);
		}
	}

}
