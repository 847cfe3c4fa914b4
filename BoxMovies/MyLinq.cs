/*
 * Formats a name and one or two values as quoted, colon-separated text in brackets, writing any
 * empty part as null: sOneValue("Year", "") gives ['Year':'null'].
 */
namespace BoxMovies
{
    class MyLinq
    {
        public static string sOneValue(string name, string value)
        {
            if (name.Length == 0) { name = "null"; }
            if (value.Length == 0) { value = "null"; }
            return string.Format("['{0}':'{1}']", name, value);
        }
        public static string sTwoValue(string name, string value, string value2)
        {
            if (name.Length == 0) { name = "null"; }
            if (value.Length == 0) { value = "null"; }
            if (value2.Length == 0) { value2 = "null"; }
            return string.Format("['{0}':'{1}':'{2}']", name, value, value2);
        }
    }
}
