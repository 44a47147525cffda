/*
 * Keeps the DbConnection passed at construction, typed by a reference type T.
 */
using System.Data.Common;

namespace TELTATRO.ETL.DataLoader.Core;

public class BulkOperationsForDebugging<T> where T : class
{
    private readonly DbConnection _connection;

    public BulkOperationsForDebugging(DbConnection connection)
    {
        _connection = connection;
    }
}
