/*
 * Wraps a string together with the type details needed to send it as a database parameter, and
 * AddParameter turns IsAnsi, IsFixedLength, Length and Value into one parameter on the given
 * command.
 */
namespace Dapper
{
  using System;
  using System.Data;
  using System.Data.SqlClient;

  public sealed class DbString
  {
    public DbString()
    {
      // -1 marks that no length was given, which AddParameter checks for.
      this.Length = -1;
    }

    public bool IsAnsi
    {
      get;
      set;
    }

    public bool IsFixedLength
    {
      get;
      set;
    }

    public int Length
    {
      get;
      set;
    }

    public string Value
    {
      get;
      set;
    }

    public void AddParameter(IDbCommand command, string name)
    {
      // A fixed-length type needs a size, so the -1 default is rejected before any parameter is
      // created.
      if ((this.IsFixedLength) && (this.Length == -1))
      {
        throw new InvalidOperationException("If specifying IsFixedLength,  a Length must also be specified");
      }

      var param = command.CreateParameter();
      param.ParameterName = name;
      param.Value = (((object)this.Value) == null) ? (object)DBNull.Value : (object)this.Value;
      // With no length given, a 10-character value gets Size 4000, while a null or longer value
      // gets Size -1; an explicit Length such as 50 is used as is.
      if ((Length == -1) && Value != null && Value.Length <= 4000)
      {
        param.Size = 4000;
      }
      else
      {
        param.Size = this.Length;
      }

      param.DbType = this.IsAnsi ? (this.IsFixedLength ? DbType.AnsiStringFixedLength : DbType.AnsiString) : (this.IsFixedLength ? DbType.StringFixedLength : DbType.String);
      command.Parameters.Add(param);
    }
  }
}
