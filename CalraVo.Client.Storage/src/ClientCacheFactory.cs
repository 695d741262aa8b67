using System.Data.Common;
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.Sqlite;

namespace CalraVo.Client.Storage;

// The Entity Framework Core factory that a Local Cache opens contexts from. Every context
// it hands out shares a connection string, so they all reach the same database. The
// connection string is built with Microsoft's SQLite connection-string builder, so a path or
// a name containing a quote or a semicolon cannot break or inject into it.
public sealed class ClientCacheFactory :
    IDbContextFactory<ClientCacheContext>, IDisposable
{
    private readonly DbContextOptions<ClientCacheContext> options;
    private readonly string connectionString;

    // An in-memory database disappears with its last connection, and pooled connections
    // close as soon as they are returned, so an in-memory cache opens one connection of its
    // own and holds it for the life of the factory. The database in the file system is
    // pooled as normal.
    private readonly SqliteConnection keepAlive;

    private bool disposed;

    private ClientCacheFactory(string connectionString, SqliteConnection keepAlive)
    {
        this.connectionString = connectionString;
        this.keepAlive = keepAlive;
        options = new DbContextOptionsBuilder<ClientCacheContext>()
            .UseSqlite(connectionString)
            .UseSnakeCaseNamingConvention()
            .Options;
    }

    // The cache that persists on disk, created if it does not exist.
    public static ClientCacheFactory ForFile(string databasePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);
        SqliteConnectionStringBuilder builder = new()
        {
            DataSource = databasePath, Pooling = true,
        };
        return new ClientCacheFactory(builder.ConnectionString, keepAlive: null);
    }

    // A cache held in memory under a name, for tests.
    public static ClientCacheFactory ForMemory(string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        SqliteConnectionStringBuilder builder = new()
        {
            DataSource = name, Mode = SqliteOpenMode.Memory, Cache = SqliteCacheMode.Shared,
        };
        // The anchor is opened before the factory exists. A migration run straight after creation
        // therefore finds the same shared in-memory database instead of a new, empty one.
        SqliteConnection anchor = new(builder.ConnectionString);
        anchor.Open();
        return new ClientCacheFactory(builder.ConnectionString, anchor);
    }

    public ClientCacheContext CreateDbContext()
    {
        // Once the factory is disposed, the pool is cleared and any in-memory anchor is gone. A
        // context made after that could reopen the file or see an empty memory database, so
        // creation is refused.
        ObjectDisposedException.ThrowIf(disposed, this);
        return new ClientCacheContext(options);
    }

    public async Task MigrateAsync(CancellationToken cancellationToken)
    {
        await using ClientCacheContext context = CreateDbContext();
        await context.Database.MigrateAsync(cancellationToken).ConfigureAwait(false);
    }

    // Deletes every row in every table, which is what resetting a profile's cache means. The
    // table names are read from the model rather than written here, so a table that is added
    // later is cleared with the rest, and VACUUM hands the freed pages back to the file
    // system.
    public async Task ResetAsync(CancellationToken cancellationToken)
    {
        await using ClientCacheContext context = CreateDbContext();
        IEnumerable<string> tableNames = context.Model.GetEntityTypes()
            .Select(entityType => entityType.GetTableName())
            .OfType<string>()
            .Distinct(StringComparer.Ordinal);

        foreach (string name in tableNames)
        {
            // Doubling any embedded double quote and wrapping the name in double quotes makes it a
            // single SQLite identifier, so a table name cannot end the statement early. For
            // example, a"b becomes "a""b".
            string quoted = "\"" + name.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
            await context.Database
                .ExecuteSqlRawAsync("DELETE FROM " + quoted, cancellationToken)
                .ConfigureAwait(false);
        }
        // VACUUM runs as a separate statement after the deletes. SQLite refuses VACUUM inside an
        // open transaction, so these statements must not be wrapped in one.
        await context.Database.ExecuteSqlRawAsync("VACUUM", cancellationToken).ConfigureAwait(false);
    }

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }
        disposed = true;
        // The anchor is closed before the pool is cleared. For an in-memory cache, this is what
        // lets the database be released once the pooled connections go too.
        keepAlive?.Dispose();
        // Pooled connections may linger past their contexts; release them explicitly so the
        // database file is not held open after the cache is disposed.
        using (SqliteConnection connection = new(connectionString))
        {
            // ClearPool acts on every pooled connection that shares this connection string. A
            // fresh, unopened connection is enough to name that pool.
            SqliteConnection.ClearPool(connection);
        }
    }
}

// Lets the EF Core tooling find the model and its factory when it builds a migration. The
// cache's real location is chosen where profiles exist, in the client application, so this
// factory needs no real database behind it.
public sealed class ClientCacheDesignTimeFactory :
    Microsoft.EntityFrameworkCore.Design.IDesignTimeDbContextFactory<ClientCacheContext>
{
    public ClientCacheContext CreateDbContext(string[] args)
        => ClientCacheFactory.ForFile("calravo-design-time.db").CreateDbContext();
}
