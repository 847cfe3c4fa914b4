/*
 * Two shared static integers, zero until assigned, visible app-wide.
 */
namespace BoxMovies
{
    class SettingTemp
    {
        public static int SelectSiteAddEdit;
        public static int SelectSiteImgAddEdit;
    }
}
