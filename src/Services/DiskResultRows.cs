/*
 * Keeps query result rows on disk in a SQLite file for each result, so large results need not be
 * held in memory. Read copies every reader row, inside one transaction, into table data as a JSON
 * array of invariant-culture strings keyed by a zero-based n. All instances over one result share
 * a reference-counted Storage: Retain and Sort add references, Dispose releases them, and the
 * directory is deleted when the last reference goes. Sort writes a table mapping seq to n that the
 * new instance reads through. The indexer pages rows into a small cache, the enumerator streams
 * them, and CleanupStale removes directories left behind by earlier runs.
 */
using System.Data.Common;
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace RedshiftSQLab.Services;

/// <summary>Stores result rows in temporary disk-backed SQLite with on-demand paging.</summary>
internal sealed class DiskResultRows : IReadOnlyList<string?[]>, IDisposable
{
    /// <summary>
    /// Owns one result directory. The owner.lock stream is opened with FileShare.None and stays
    /// open until the last release, so CleanupStale cannot take the lock while the directory is
    /// live. references starts at 1, and that first reference is held by the instance Read creates.
    /// </summary>
    private sealed class Storage
    {
        internal readonly string DirectoryPath;
        internal readonly string DatabasePath;
        private readonly FileStream ownership;
        private int references = 1;
        /// <summary>
        /// Counts the live instances for each sort table name, so a sort table is dropped only when
        /// the last instance reading it is disposed.
        /// </summary>
        private readonly Dictionary<string, int> orders = new(StringComparer.Ordinal);

        internal Storage(string root)
        {
            Directory.CreateDirectory(root);
            DirectoryPath = Path.Combine(
                root, "result-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(DirectoryPath);
            DatabasePath = Path.Combine(DirectoryPath, "rows.sqlite");
            ownership = new FileStream(
                Path.Combine(DirectoryPath, "owner.lock"),
                FileMode.CreateNew,
                FileAccess.ReadWrite,
                FileShare.None);
        }

        internal void AddOrder(string? name)
        {
            if (name == null)
            {
                return;
            }

            lock (orders)
            {
                orders[name] = orders.GetValueOrDefault(name) + 1;
            }
        }

        internal void ReleaseOrder(string? name)
        {
            if (name == null)
            {
                return;
            }

            lock (orders)
            {
                // When the count reaches zero the sort table is dropped. The one-second timeout
                // keeps Dispose from waiting long on a busy file, and failures are ignored because
                // Release deletes the whole directory anyway.
                if (--orders[name] != 0)
                {
                    return;
                }

                orders.Remove(name);

                try
                {
                    using SqliteConnection connection = Open();
                    using SqliteCommand command = connection.CreateCommand();
                    command.CommandTimeout = 1;
                    command.CommandText = "DROP TABLE IF EXISTS " + name;
                    command.ExecuteNonQuery();
                }
                catch (SqliteException)
                {
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }

        internal void Retain() => Interlocked.Increment(ref references);

        internal void Release()
        {
            // Only the last release closes the lock and deletes the directory recursively.
            // Deletion failures are ignored, which leaves the folder for CleanupStale.
            if (Interlocked.Decrement(ref references) != 0)
            {
                return;
            }

            ownership.Dispose();
            try
            {
                Directory.Delete(DirectoryPath, true);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        internal SqliteConnection Open()
        {
            var builder = new SqliteConnectionStringBuilder
            {
                DataSource = DatabasePath,
                Pooling = false
            };
            var connection = new SqliteConnection(builder.ToString());
            try
            {
                connection.Open();
                using SqliteCommand command = connection.CreateCommand();
                command.CommandText =
                    "PRAGMA temp_store=FILE; PRAGMA cache_size=-4096;";
                command.ExecuteNonQuery();
                return connection;
            }
            catch
            {
                connection.Dispose();
                throw;
            }
        }
    }

    private readonly Storage storage;
    private readonly string? orderTable;
    private readonly object cacheGate = new();
    /// <summary>
    /// cacheStart is the row index of cache[0]. The value -1 with an empty cache means nothing is
    /// loaded.
    /// </summary>
    private int cacheStart = -1;
    private List<string?[]> cache = [];
    /// <summary>
    /// Dispose sets this to 1 once through Interlocked.Exchange, so a second Dispose returns
    /// without releasing again.
    /// </summary>
    private int disposed;

    internal static string DefaultRoot =>
        Path.Combine(Path.GetTempPath(), "RedshiftSQLab", "results");

    public int Count { get; }

    internal string DatabasePath => storage.DatabasePath;

    private DiskResultRows(
        Storage storage,
        int count,
        string? orderTable = null)
    {
        this.storage = storage;
        Count = count;
        this.orderTable = orderTable;
        // Registering the sort table here is balanced by ReleaseOrder in Dispose.
        storage.AddOrder(orderTable);
    }

    /// <summary>
    /// Returns a second owner of the same storage and sort table. Both instances must be disposed
    /// before the files are removed.
    /// </summary>
    internal DiskResultRows Retain()
    {
        ObjectDisposedException.ThrowIf(disposed != 0, this);
        storage.Retain();
        return new DiskResultRows(storage, Count, orderTable);
    }

    internal static QueryResult Read(
        DbDataReader reader,
        Func<bool> cancelled,
        Action<long>? progress,
        string? root = null)
    {
        var columns = Enumerable.Range(0, reader.FieldCount)
            .Select(reader.GetName)
            .ToArray();
        // A column is flagged numeric when its provider type is an integer, floating-point or
        // decimal type, even though every value is stored as text.
        var numericColumns = Enumerable.Range(0, reader.FieldCount)
            .Select(i => IsNumericType(reader.GetFieldType(i)))
            .ToArray();
        // If anything fails below, including cancellation, the only reference is released and the
        // partly written directory is deleted.
        var storage = new Storage(root ?? DefaultRoot);

        try
        {
            var count = 0;
            using (SqliteConnection connection = storage.Open())
            {
                using (SqliteCommand schema = connection.CreateCommand())
                {
                    schema.CommandText =
                        "CREATE TABLE data(n INTEGER PRIMARY KEY, " +
                        "payload TEXT NOT NULL);";
                    schema.ExecuteNonQuery();
                }

                using (SqliteTransaction transaction =
                    connection.BeginTransaction())
                {
                using SqliteCommand command = connection.CreateCommand();
                command.Transaction = transaction;
                command.CommandText =
                    "INSERT INTO data(n,payload) VALUES($n,$payload)";
                SqliteParameter index = command.Parameters.Add(
                    "$n", SqliteType.Integer);
                SqliteParameter payload = command.Parameters.Add(
                    "$payload", SqliteType.Text);
                // Cancellation is checked for each row and each column, so a wide row is abandoned
                // without reading its remaining fields.
                while (reader.Read())
                {
                    if (cancelled())
                    {
                        throw new OperationCanceledException();
                    }

                    // This stops before count++ could wrap past int.MaxValue, since Count and the
                    // row indexes are ints.
                    if (count == int.MaxValue)
                    {
                        throw new InvalidOperationException(
                            "結果が表示可能な最大行数を超えました。条件を絞って再実行してください。");
                    }

                    var row = new string?[columns.Length];
                    for (var i = 0; i < row.Length; i++)
                    {
                        if (cancelled())
                        {
                            throw new OperationCanceledException();
                        }

                        if (!reader.IsDBNull(i))
                        {
                            object value = reader.GetValue(i);
                            // Byte arrays become hexadecimal text. Other values use invariant
                            // culture, so 1.5 stays "1.5" under any locale. Database nulls remain
                            // null entries in the JSON array.
                            row[i] = value is byte[] bytes
                                ? Convert.ToHexString(bytes)
                                : Convert.ToString(
                                    value,
                                    CultureInfo.InvariantCulture);
                        }
                    }

                    // n is the zero-based reader order, so the first row gets 0. Progress is
                    // reported every 1,000 rows.
                    index.Value = count++;
                    payload.Value = JsonSerializer.Serialize(row);
                    command.ExecuteNonQuery();
                    if (count % 1_000 == 0)
                    {
                        progress?.Invoke(count);
                    }
                }

                // Honor a cancellation that arrives after the last row, before committing.
                if (cancelled())
                {
                    throw new OperationCanceledException();
                }

                transaction.Commit();
                }
            }

            // The new instance takes over the storage's initial reference.
            return new QueryResult(
                columns,
                new DiskResultRows(storage, count),
                count,
                false,
                reader.RecordsAffected)
            {
                NumericColumns = numericColumns
            };
        }
        catch
        {
            storage.Release();
            throw;
        }
    }

    private static bool IsNumericType(Type type)
    {
        TypeCode code = Type.GetTypeCode(type);
        return code is >= TypeCode.SByte and <= TypeCode.Decimal;
    }

    public string?[] this[int index]
    {
        get
        {
            ObjectDisposedException.ThrowIf(disposed != 0, this);
            if (index < 0 || index >= Count)
            {
                throw new ArgumentOutOfRangeException(nameof(index));
            }

            // The grid may request sibling rows; retain a bounded page instead of accessing SQLite once for every visible cell.
            lock (cacheGate)
            {
                // A miss reloads a page that starts at the requested index and holds up to 128
                // rows. The row that crosses the character cap is still kept. With index 300 and
                // nothing cached, rows 300 to 427 are loaded.
                if (index < cacheStart || index >= cacheStart + cache.Count)
                {
                    cacheStart = index;
                    cache = [];
                    using SqliteConnection connection = storage.Open();
                    using SqliteCommand command = connection.CreateCommand();
                    command.CommandText = orderTable == null
                        ? "SELECT payload FROM data WHERE n >= $start " +
                            "ORDER BY n LIMIT 128"
                        : "SELECT d.payload FROM " + orderTable +
                            " o JOIN data d ON d.n=o.n WHERE o.seq >= $start " +
                            "ORDER BY o.seq LIMIT 128";
                    // seq is an INTEGER PRIMARY KEY in a freshly created table, so it counts from
                    // 1, while data counts n from 0. Sorted position index is therefore read at
                    // seq index + 1.
                    command.Parameters.AddWithValue(
                        "$start",
                        orderTable == null ? index : index + 1);
                    using SqliteDataReader rows = command.ExecuteReader();
                    long cachedCharacters = 0;
                    while (rows.Read())
                    {
                        string payload = rows.GetString(0);
                        cache.Add(JsonSerializer.Deserialize<string?[]>(payload)!);
                        cachedCharacters += payload.Length;
                        // Cap wide/long rows without retaining an unbounded row page.
                        if (cachedCharacters >= 512 * 1024)
                        {
                            break;
                        }
                    }
                }

                return cache[index - cacheStart];
            }
        }
    }

    public IEnumerator<string?[]> GetEnumerator()
    {
        using DiskResultRows retained = Retain();
        using SqliteConnection connection = retained.storage.Open();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = retained.orderTable == null
            ? "SELECT payload FROM data ORDER BY n"
            : "SELECT d.payload FROM " + retained.orderTable +
                " o JOIN data d ON d.n=o.n ORDER BY o.seq";
        using SqliteDataReader rows = command.ExecuteReader();
        while (rows.Read())
        {
            yield return JsonSerializer.Deserialize<string?[]>(rows.GetString(0))!;
        }
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        => GetEnumerator();

    internal DiskResultRows Sort(
        int column,
        bool descending,
        out bool numeric,
        CancellationToken cancellation)
    {
        // Cancelling interrupts the SQLite statement that is running. The SqliteException this
        // causes is turned into OperationCanceledException in the catch below.
        cancellation.ThrowIfCancellationRequested();
        using SqliteConnection connection = storage.Open();
        using CancellationTokenRegistration cancellationRegistration =
            cancellation.Register(() => SQLitePCL.raw.sqlite3_interrupt(connection.Handle));
        var orderTable = "sort_" + Guid.NewGuid().ToString("N");

        try
        {
            // is_number counts null as numeric, so the column sorts numerically only when every
            // non-null value passes QueryResultSort.IsNumber. A single other value makes
            // CompareValues receive false.
            connection.CreateFunction<string?, bool>(
                "is_number",
                value => value == null || QueryResultSort.IsNumber(value),
                isDeterministic: false);
            using SqliteCommand command = connection.CreateCommand();
            // Zero disables the command timeout, so a long sort is bounded only by cancellation.
            command.CommandTimeout = 0;
            var extract = $"json_extract(payload, '$[{column}]')";
            command.CommandText =
                "SELECT NOT EXISTS(SELECT 1 FROM data WHERE NOT " +
                $"is_number({extract}))";
            numeric = Convert.ToInt32(command.ExecuteScalar()) != 0;
            // An out parameter cannot be captured by the collation lambda, so its value is copied
            // into a local first.
            var numberSort = numeric;
            connection.CreateCollation(
                "result_order",
                (x, y) => QueryResultSort.CompareValues(x, y, numberSort));

            using SqliteTransaction transaction = connection.BeginTransaction();
            command.Transaction = transaction;
            // seq receives 1, 2, 3 and so on in sorted order, and n points back into data. The
            // trailing n ASC keeps rows with equal values in their original order for both
            // directions.
            command.CommandText = $"CREATE TABLE {orderTable}(" +
                "seq INTEGER PRIMARY KEY, n INTEGER NOT NULL); " +
                $"INSERT INTO {orderTable}(n) SELECT n FROM data " +
                $"ORDER BY {extract} COLLATE result_order " +
                $"{(descending ? "DESC" : "ASC")}, n ASC;";
            command.ExecuteNonQuery();
            cancellation.ThrowIfCancellationRequested();
            transaction.Commit();
            // The added reference belongs to the returned instance, whose constructor also
            // registers the sort table.
            storage.Retain();
            return new DiskResultRows(storage, Count, orderTable);
        }
        catch (SqliteException) when (cancellation.IsCancellationRequested)
        {
            throw new OperationCanceledException(cancellation);
        }
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref disposed, 1) != 0)
        {
            return;
        }

        lock (cacheGate)
        {
            cache.Clear();
        }

        // The sort table is released before the storage reference, so the database file still
        // exists when the table is dropped.
        storage.ReleaseOrder(orderTable);
        storage.Release();
    }

    /// <summary>
    /// Skips directories that are reparse points or were written within the last day. Opening
    /// owner.lock without sharing fails while a live Storage holds it, and the IOException skips
    /// that directory. Otherwise the files are deleted under the lock, then the lock file, then the
    /// directory with a non-recursive delete that throws, and leaves the directory in place, if
    /// anything remains.
    /// </summary>
    internal static void CleanupStale(string? root = null)
    {
        root ??= DefaultRoot;
        if (!Directory.Exists(root))
        {
            return;
        }

        foreach (var directory in Directory.EnumerateDirectories(
            root, "result-*"))
        {
            try
            {
                if ((File.GetAttributes(directory)
                    & FileAttributes.ReparsePoint) != 0 ||
                    Directory.GetLastWriteTimeUtc(directory) >
                    DateTime.UtcNow.AddDays(-1))
                {
                    continue;
                }

                using (new FileStream(
                    Path.Combine(directory, "owner.lock"),
                    FileMode.Open,
                    FileAccess.ReadWrite,
                    FileShare.None))
                {
                    foreach (var file in Directory
                        .EnumerateFiles(directory)
                        .Where(f => Path.GetFileName(f) != "owner.lock"))
                    {
                        File.Delete(file);
                    }
                }

                File.Delete(Path.Combine(directory, "owner.lock"));
                Directory.Delete(directory);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }
}
