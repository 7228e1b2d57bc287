/*
 * Covariant generic interface running caller-supplied actions or functions against a connection of
 * an IDbConnection type; each method has an optional bool defaulting to false.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Data;

namespace CoreLib
{
    public interface ProcessTree<out reasonEnabled> where reasonEnabled : IDbConnection
    {
        void RegisterCommand(Action<reasonEnabled> action, bool previousAddress = false);
        TResult RegisterCommand<TResult>(Func<reasonEnabled, TResult> func, bool previousAddress = false);
        TResult IncreaseConnection<TResult>(Func<reasonEnabled, TResult> func, bool previousAddress = false);
        void IncreaseConnection(Action<reasonEnabled> action, bool previousAddress = false);
    }
}
