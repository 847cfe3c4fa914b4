/*
 * Checks what the app shows at startup: with no base, the no-base list and a menu footer with
 * placeholder values; with an active base, its film list and count.
 */
using Xunit;

namespace BoxMovies.Tests
{
    public class StartTests : PhoneTest
    {
        [Fact]
        public void EmptyDeviceStartsOnTheNoBaseListAndTheMenuShowsTheBaseFooter()
        {
            var list = Do("show");
            Assert.Contains("PAGE DetailPage", list);
            Assert.Contains("StackLayout slNoBase", list);
            Assert.Contains("База фильмов не подключена.", list);

            var menu = Do("tap #2", "show");
            Assert.Contains("PAGE MasterPage", menu);
            Assert.Contains("(menu)", menu);
            Assert.Contains("Label infoOpenBase \"-\"", menu);
            Assert.Contains("Label infoCountFilms \"0\"", menu);

            // An unknown view name is reported as text and leaves the phone open.
            Assert.Contains("No such view", Do("tap Нет такого"));
            Assert.False(phone.IsClosed);
        }

        [Fact]
        public void ActiveBaseOpensOnItsFilmList()
        {
            var north = new Film("Северный ветер", "2015", "North Wind") { Countries = "Россия", Genres = "драма", Location = "HDD" };
            MakeBase("Фильмы", north, new Film("Тихая гавань", "2008"));

            var list = Do("show");
            // The count matches the two films passed to MakeBase.
            Assert.Contains("Label lbCountFilms \"2\"", list);
            Assert.Contains("Северный ветер", list);
            Assert.Contains("Тихая гавань", list);
        }
    }
}
