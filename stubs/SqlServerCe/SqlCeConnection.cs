// Stand-in for Microsoft's SQL Server Compact provider (System.Data.SqlServerCe), which no
// registry here serves. It holds only what GalmeRel.Migration's Program calls to read the old
// program's .sdf database: the connection, its table listing (GetSchema("Tables")) and a command
// whose reader it hands back as it comes. Everything goes on to Microsoft.Data.Sqlite: the .sdf
// path is opened as a SQLite file (an existing one only, as SQL Server Compact does) and the SQL
// runs as SQLite SQL. SQLite as bundled has no encryption, so a Password in the connection string
// is ignored.
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlServerCe;

public sealed class SqlCeConnection : IDisposable
{
    private readonly SqliteConnection _conn;

    public SqlCeConnection(string connectionString)
    {
        var zadano = new DbConnectionStringBuilder { ConnectionString = connectionString };
        _conn = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = (string)zadano["Data Source"],
            Mode = SqliteOpenMode.ReadWrite,
            Pooling = false,
        }.ToString());
    }

    public void Open() => _conn.Open();

    public SqlCeCommand CreateCommand() => new(_conn.CreateCommand());

    /// <summary>"Tables": one row per user table, its name in TABLE_NAME.</summary>
    public DataTable GetSchema(string collectionName)
    {
        if (collectionName != "Tables")
            throw new ArgumentException($"Schema collection '{collectionName}' is not supported.", nameof(collectionName));
        var tabulky = new DataTable(collectionName);
        tabulky.Columns.Add("TABLE_NAME", typeof(string));
        using var cmd = _conn.CreateCommand();
        cmd.CommandText = "SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite!_%' ESCAPE '!' ORDER BY name";
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
            tabulky.Rows.Add(reader.GetString(0));
        return tabulky;
    }

    public void Dispose() => _conn.Dispose();
}

public sealed class SqlCeCommand : IDisposable
{
    private readonly SqliteCommand _cmd;

    internal SqlCeCommand(SqliteCommand cmd) => _cmd = cmd;

    public string CommandText
    {
        get => _cmd.CommandText;
        set => _cmd.CommandText = value;
    }

    public DbDataReader ExecuteReader() => _cmd.ExecuteReader();

    public void Dispose() => _cmd.Dispose();
}
