/*
 * Keeps app settings in static fields and saves them to Settings.xml under MyDocuments. Read must
 * run before Save, because Save assumes every element exists. Read loads or creates the document
 * and adds each missing element with the field's current default. For elements already present, it
 * copies the stored value into the field, then saves the document. ListBD is stored as child
 * elements of a single ListBD node.
 */
using Android.OS;
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;

namespace BoxMovies
{
	class SettingApp
	{
		public static List<string> ListBD;

		static XDocument xDocument;
		public static string localPath = Path.Combine(Android.OS.Environment.GetExternalStoragePublicDirectory(Android.OS.Environment.DirectoryDocuments).AbsolutePath, "BoxMovies");
		/// <summary>
		/// Read and Save both write this file, and the parsed document stays in xDocument between
		/// calls.
		/// </summary>
		static string PathSettings = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), "Settings.xml");

		public static string ActiveBasePath = "";
		public static string Sort = "Name";
		public static string SortASC_DESC = "ASC";
		public static int CountAutoImage = 3;

		public static bool loadAllActors = false;
		public static int loadAllActors_count = 0;

		public static void Read()
		{
			ListBD = new List<string>();

			if (File.Exists(PathSettings) == false)
			{
				xDocument = new XDocument(new XElement("Settings"));
				xDocument.Save(PathSettings);
			}

			else
			{
				try
				{
					xDocument = XDocument.Load(PathSettings);
				}
				catch
				{
					// A file that won't parse is deleted, and Read starts over with a fresh
					// document; when that call returns, the rest of this call runs again over the
					// now complete document and leaves the values unchanged.
					File.Delete(PathSettings);
					Read();
				}
			}

			if (xDocument.Root.Element("ActiveBasePath") == null)
			{
				xDocument.Root.Add(new XElement("ActiveBasePath", ActiveBasePath));
			}
			else
			{
				ActiveBasePath = (string)xDocument.Root.Element("ActiveBasePath");
			}

			if (xDocument.Root.Element("Sort") == null)
			{
				xDocument.Root.Add(new XElement("Sort", Sort));
			}
			else
			{
				Sort = (string)xDocument.Root.Element("Sort");
			}

			if (xDocument.Root.Element("SortASC_DESC") == null)
			{
				xDocument.Root.Add(new XElement("SortASC_DESC", SortASC_DESC));
			}
			else
			{
				SortASC_DESC = (string)xDocument.Root.Element("SortASC_DESC");
			}

			if (xDocument.Root.Element("CountAutoImage") == null)
			{
				xDocument.Root.Add(new XElement("CountAutoImage", CountAutoImage));
			}
			else
			{
				// A stored value that isn't a valid integer makes this cast throw, and Read
				// doesn't catch it.
				CountAutoImage = (int)xDocument.Root.Element("CountAutoImage");
			}

			if (xDocument.Root.Element("loadAllActors") == null)
			{
				xDocument.Root.Add(new XElement("loadAllActors", loadAllActors));
			}
			else
			{
				loadAllActors = (bool)xDocument.Root.Element("loadAllActors");
			}

			if (xDocument.Root.Element("loadAllActors_count") == null)
			{
				xDocument.Root.Add(new XElement("loadAllActors_count", loadAllActors_count));
			}
			else
			{
				loadAllActors_count = (int)xDocument.Root.Element("loadAllActors_count");
			}

			if (xDocument.Root.Element("ListBD") == null)
			{
				xDocument.Root.Add(new XElement("ListBD", ""));
			}
			else
			{
				// Every child element counts, whatever its name.
				foreach (var item in xDocument.Root.Element("ListBD").Elements())
				{
					ListBD.Add(item.Value);
				}
			}

			xDocument.Save(PathSettings);
		}

		public static void Save()
		{
			xDocument.Root.Element("ActiveBasePath").Value = ActiveBasePath;
			xDocument.Root.Element("Sort").Value = Sort;
			xDocument.Root.Element("SortASC_DESC").Value = SortASC_DESC;
			xDocument.Root.Element("CountAutoImage").Value = CountAutoImage.ToString();
			xDocument.Root.Element("loadAllActors").Value = loadAllActors.ToString();
			xDocument.Root.Element("loadAllActors_count").Value = loadAllActors_count.ToString();

			// Setting Value to empty removes the old children first, so the list is rewritten each
			// time rather than appended to.
			xDocument.Root.Element("ListBD").Value = "";
			foreach (var item in ListBD)
			{
				xDocument.Root.Element("ListBD").Add(new XElement("bd", item));
			}


			xDocument.Save(PathSettings);
		}



	}

}
