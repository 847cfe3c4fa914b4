/*
 * Two string helpers: one round trip through code page 1251 into UTF-8, and a search for a
 * dictionary key not yet taken.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Xamarin.Forms;

namespace BoxMovies
{
    class MyControl
    {
        public static string Win1251ToUTF8(string source)
        {
            Encoding utf8 = Encoding.GetEncoding("utf-8");
            Encoding win1251 = Encoding.GetEncoding(1251);

            byte[] win1251Bytes = win1251.GetBytes(source);
            byte[] utf8Bytes = Encoding.Convert(win1251, utf8, win1251Bytes);
            source = utf8.GetString(utf8Bytes);

            return source;
        }

        public static string uniqueKeyForDictionary(Dictionary<string, byte[]> dic, string name)
        {
            // Tries name0, name1 and so on in turn: with "img0" and "img1" present it returns
            // "img2". The key is not added, and the recursion depth grows with the number of keys
            // already taken.
            int i = 0;
            var key = name + i;
            void createKey()
            {
                if (dic.ContainsKey(key))
                {
                    key = name + (i += 1);
                    createKey();
                }
            }
            createKey();
            return key;

        }
    }
}
