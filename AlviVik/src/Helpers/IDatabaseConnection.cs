/*
 * Hands out an SQLiteConnection through one method, so callers depend only on this interface.
 */
using SQLite;

namespace AlviVik.Helpers
{
    public interface IDatabaseConnection
    {
        SQLiteConnection DbConnection();
    }
}
