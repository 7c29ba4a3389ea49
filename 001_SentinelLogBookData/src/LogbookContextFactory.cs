/*
 * Opens an EF Core context on a SQLite logbook file, first creating the file's folder, with
 * foreign keys enforced and a 60-second default command timeout.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace SentinelLogBook.Data;

// Creates an EF context for a logbook file with the suite's connection
// defaults.
public static class LogbookContextFactory
{
    public static LogbookDbContext OpenSqlite(string path)
    {
        // The full path gives even a bare file name a folder to create.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            ForeignKeys = true,
            DefaultTimeout = 60
        }.ToString();

        var options = new DbContextOptionsBuilder<LogbookDbContext>()
            .UseSqlite(connectionString)
            .Options;
        // The caller owns the context and must dispose it.
        return new LogbookDbContext(options);
    }
}
