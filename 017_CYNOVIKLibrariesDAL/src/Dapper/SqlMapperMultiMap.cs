/*
 * Each overload wraps its typed map in a delegate over an object array and passes every other
 * argument to Dapper unchanged, so buffering, timeouts, transactions and command type work as in
 * Dapper's own overloads. The order of the Type array is the order of the row's column groups and
 * of map's arguments.
 */
namespace Dapper
{
  using System;
  using System.Collections.Generic;
  using System.Data;

  /// <summary>
  /// Multi-mapping for eight to ten objects per row. The Dapper package maps at most seven by type
  /// parameters; these forms, called by the DAL, hand on to its Query over a Type array, which
  /// splits each row the same way (at the splitOn columns, read from the right).
  /// </summary>
  internal static class SqlMapperMultiMap
  {
    /// <summary>
    /// With eight types, splitOn names seven split columns (comma separated), or one name that
    /// starts every part; the default "Id" suits rows whose parts each begin with an Id column.
    /// </summary>
    internal static IEnumerable<TReturn> Query<TFirst, TSecond, TThird, TFourth, TFifth, TSixth, TSeventh, TEighth, TReturn>(this IDbConnection cnn, string sql, Func<TFirst, TSecond, TThird, TFourth, TFifth, TSixth, TSeventh, TEighth, TReturn> map, object param = null, IDbTransaction transaction = null, bool buffered = true, string splitOn = "Id", int? commandTimeout = null, CommandType? commandType = null)
    {
      // Element i of the array is the object built for the i-th type, so each cast lines up with
      // the Type array. With buffered false, rows are read lazily and the connection must stay
      // open while they are enumerated.
      return cnn.Query(sql,
        new[] { typeof(TFirst), typeof(TSecond), typeof(TThird), typeof(TFourth), typeof(TFifth), typeof(TSixth), typeof(TSeventh), typeof(TEighth) },
        o => map((TFirst)o[0], (TSecond)o[1], (TThird)o[2], (TFourth)o[3], (TFifth)o[4], (TSixth)o[5], (TSeventh)o[6], (TEighth)o[7]),
        param, transaction, buffered, splitOn, commandTimeout, commandType);
    }

    /// <summary>
    /// Same as the eight-type form with a ninth part, so splitOn needs eight split columns.
    /// </summary>
    internal static IEnumerable<TReturn> Query<TFirst, TSecond, TThird, TFourth, TFifth, TSixth, TSeventh, TEighth, TNinth, TReturn>(this IDbConnection cnn, string sql, Func<TFirst, TSecond, TThird, TFourth, TFifth, TSixth, TSeventh, TEighth, TNinth, TReturn> map, object param = null, IDbTransaction transaction = null, bool buffered = true, string splitOn = "Id", int? commandTimeout = null, CommandType? commandType = null)
    {
      return cnn.Query(sql,
        new[] { typeof(TFirst), typeof(TSecond), typeof(TThird), typeof(TFourth), typeof(TFifth), typeof(TSixth), typeof(TSeventh), typeof(TEighth), typeof(TNinth) },
        o => map((TFirst)o[0], (TSecond)o[1], (TThird)o[2], (TFourth)o[3], (TFifth)o[4], (TSixth)o[5], (TSeventh)o[6], (TEighth)o[7], (TNinth)o[8]),
        param, transaction, buffered, splitOn, commandTimeout, commandType);
    }

    /// <summary>
    /// Ten parts need nine split columns.
    /// </summary>
    internal static IEnumerable<TReturn> Query<TFirst, TSecond, TThird, TFourth, TFifth, TSixth, TSeventh, TEighth, TNinth, TTenth, TReturn>(this IDbConnection cnn, string sql, Func<TFirst, TSecond, TThird, TFourth, TFifth, TSixth, TSeventh, TEighth, TNinth, TTenth, TReturn> map, object param = null, IDbTransaction transaction = null, bool buffered = true, string splitOn = "Id", int? commandTimeout = null, CommandType? commandType = null)
    {
      return cnn.Query(sql,
        new[] { typeof(TFirst), typeof(TSecond), typeof(TThird), typeof(TFourth), typeof(TFifth), typeof(TSixth), typeof(TSeventh), typeof(TEighth), typeof(TNinth), typeof(TTenth) },
        o => map((TFirst)o[0], (TSecond)o[1], (TThird)o[2], (TFourth)o[3], (TFifth)o[4], (TSixth)o[5], (TSeventh)o[6], (TEighth)o[7], (TNinth)o[8], (TTenth)o[9]),
        param, transaction, buffered, splitOn, commandTimeout, commandType);
    }
  }
}
