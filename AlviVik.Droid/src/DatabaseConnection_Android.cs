// IDatabaseConnection on Android: a sqlite-net connection to the database file in the app's private folder.
using System.IO;
using AlviVik.Helpers;
using SQLite;

namespace AlviVik.Droid
{
    public class DatabaseConnection_Android : IDatabaseConnection
    {
        public SQLiteConnection DbConnection() =>
            new SQLiteConnection(Path.Combine(Android.App.Application.Context.FilesDir.AbsolutePath, "AlviVik.db3"));
    }
}
