/*
 * Gives the store's other methods one way to run SQL on its single connection: Execute returns the
 * affected-row count, ReadColumn maps each result row through a callback, and both build commands
 * through Command. InTransaction groups work, with nested calls joining the open transaction
 * through the _inTransaction flag.
 */
using Microsoft.Data.Sqlite;

namespace Selrovel.Data;

partial class ChannelStore
{
    /// <summary>
    /// Runs <paramref name="work"/> as one BEGIN/COMMIT transaction, or as part of the transaction
    /// already open on this connection.
    /// </summary>
    internal void InTransaction(Action work)
    {
        // A nested call only runs the work, so the outermost call alone commits; SaveAll's
        // SaveCore calls thereby commit or roll back together.
        if (_inTransaction)
        {
            work();

            return;
        }

        using var transaction = _connection.BeginTransaction();
        _inTransaction = true;

        try
        {
            work();
            // If work throws, Commit is skipped and disposing the transaction rolls everything
            // back.
            transaction.Commit();
        }
        finally
        {
            // Reset even on failure, so later calls start a fresh transaction rather than assume
            // one is open.
            _inTransaction = false;
        }
    }

    private List<T> ReadColumn<T>(string sql, Func<SqliteDataReader, T> read, params (string Name, object? Value)[] parameters)
    {
        var result = new List<T>();

        using var command = Command(sql);

        foreach (var (name, value) in parameters)
        {
            command.Parameters.AddWithValue(name, value);
        }

        using var reader = command.ExecuteReader();

        while (reader.Read())
        {
            result.Add(read(reader));
        }

        return result;
    }

    private int Execute(string sql, params (string Name, object? Value)[] parameters)
    {
        using var command = Command(sql);

        foreach (var (name, value) in parameters)
        {
            command.Parameters.AddWithValue(name, value);
        }

        // Callers such as Delete or RemoveLock treat a count above zero as "a row was there".
        return command.ExecuteNonQuery();
    }

    private SqliteCommand Command(string sql)
    {
        var command = _connection.CreateCommand();
        command.CommandText = sql;

        return command;
    }
}
