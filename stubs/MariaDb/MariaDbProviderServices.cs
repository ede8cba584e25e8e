// Stand-in for the EF6 MySQL provider (MySql.Data.Entity), which is not served here: provider services, commands and typed readers over MySql.Data.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Data.Entity.Core.Metadata.Edm;
using System.Globalization;
using System.Linq;
using MySql.Data.MySqlClient;

namespace Stubs.MariaDb
{
    public class MariaDbProviderServices : DbProviderServices
    {
        public static readonly MariaDbProviderServices Instance = new MariaDbProviderServices();

        protected override string GetDbProviderManifestToken(DbConnection connection)
        {
            // The token is fixed whatever server the connection reaches, whereas MySql.Data.Entity
            // derives it from the server version reported by the connection.
            return "10";
        }

        protected override DbProviderManifest GetDbProviderManifest(string manifestToken)
        {
            return MariaDbProviderManifest.Instance;
        }

        protected override DbCommandDefinition CreateDbCommandDefinition(DbProviderManifest providerManifest, DbCommandTree commandTree)
        {
            var gen = new SqlGenerator();
            string sql;
            TypeUsage rowType;
            if (commandTree is DbQueryCommandTree query)
            {
                sql = gen.Query(query.Query);
                rowType = ((CollectionType)query.Query.ResultType.EdmType).TypeUsage;
                foreach (var p in query.Parameters)
                {
                    gen.Params.Add(new ParamDef { Name = p.Key, Type = p.Value });
                }
            }
            else if (commandTree is DbModificationCommandTree dml)
            {
                sql = gen.Modification(dml, out var returning);
                rowType = returning?.ResultType;
            }
            else
            {
                throw new NotSupportedException("Command tree kind " + commandTree.CommandTreeKind);
            }
            return new MariaDbCommandDefinition(sql, gen.Params, rowType == null ? null : ClrTypes(rowType.EdmType));
        }

        protected override void SetDbParameterValue(DbParameter parameter, TypeUsage parameterType, object value)
        {
            parameter.Value = value is bool b ? (b ? 1 : 0) : value;
        }

        static Type[] ClrTypes(EdmType type)
        {
            var list = new List<Type>();
            Collect(type, list);
            return list.ToArray();
        }

        static void Collect(EdmType type, List<Type> list)
        {
            if (type is StructuralType st)
            {
                foreach (var m in st.Members.OfType<EdmProperty>())
                {
                    Collect(m.TypeUsage.EdmType, list);
                }
            }
            else
            {
                list.Add((type as PrimitiveType)?.ClrEquivalentType);
            }
        }
    }

    internal class ParamDef
    {
        public string Name;
        public TypeUsage Type;
        public object Value;
    }

    internal class MariaDbCommandDefinition : DbCommandDefinition
    {
        readonly string sql;
        readonly List<ParamDef> parameters;
        readonly Type[] types;

        public MariaDbCommandDefinition(string sql, List<ParamDef> parameters, Type[] types)
        {
            this.sql = sql;
            this.parameters = parameters;
            this.types = types;
        }

        public override DbCommand CreateCommand()
        {
            var cmd = new MySqlCommand(sql);
            foreach (var p in parameters)
            {
                var mp = new MySqlParameter { ParameterName = p.Name, Value = p.Value is bool b ? (b ? 1 : 0) : p.Value ?? DBNull.Value };
                if (p.Type.EdmType is PrimitiveType pt && Enum.TryParse(pt.PrimitiveTypeKind.ToString(), out DbType dbType))
                {
                    mp.DbType = dbType == DbType.Boolean ? DbType.Int32 : dbType;
                }
                cmd.Parameters.Add(mp);
            }
            return new MariaDbCommand(cmd, types);
        }
    }

    internal class MariaDbCommand : DbCommand
    {
        readonly MySqlCommand cmd;
        readonly Type[] types;

        public MariaDbCommand(MySqlCommand cmd, Type[] types)
        {
            this.cmd = cmd;
            this.types = types;
        }

        public override string CommandText { get => cmd.CommandText; set => cmd.CommandText = value; }
        public override int CommandTimeout { get => cmd.CommandTimeout; set => cmd.CommandTimeout = value; }
        public override CommandType CommandType { get => cmd.CommandType; set => cmd.CommandType = value; }
        public override bool DesignTimeVisible { get => cmd.DesignTimeVisible; set => cmd.DesignTimeVisible = value; }
        public override UpdateRowSource UpdatedRowSource { get => cmd.UpdatedRowSource; set => cmd.UpdatedRowSource = value; }
        protected override DbConnection DbConnection { get => cmd.Connection; set => cmd.Connection = (MySqlConnection)value; }
        protected override DbParameterCollection DbParameterCollection => cmd.Parameters;
        protected override DbTransaction DbTransaction { get => cmd.Transaction; set => cmd.Transaction = (MySqlTransaction)value; }

        public override void Cancel()
        {
            cmd.Cancel();
        }

        protected override DbParameter CreateDbParameter()
        {
            return cmd.CreateParameter();
        }

        public override int ExecuteNonQuery()
        {
            return cmd.ExecuteNonQuery();
        }

        public override object ExecuteScalar()
        {
            using (var r = ExecuteReader())
            {
                return r.Read() ? r.GetValue(0) : null;
            }
        }

        /// <summary>
        /// This does nothing, unlike MySqlCommand.Prepare, which prepares the statement on the
        /// server; here every execution sends the SQL text as is.
        /// </summary>
        public override void Prepare()
        {
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            var reader = cmd.ExecuteReader(behavior & ~CommandBehavior.SequentialAccess);
            return types == null ? (DbDataReader)reader : new TypedReader(reader, types);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                cmd.Dispose();
            }
            base.Dispose(disposing);
        }
    }

    internal class TypedReader : DbDataReader
    {
        readonly DbDataReader r;
        readonly Type[] types;

        public TypedReader(DbDataReader reader, Type[] types)
        {
            r = reader;
            this.types = types;
        }

        public override object GetValue(int ordinal)
        {
            var v = r.GetValue(ordinal);
            var t = ordinal < types.Length ? types[ordinal] : null;
            if (v == DBNull.Value || t == null || t.IsInstanceOfType(v))
            {
                return v;
            }
            return Convert.ChangeType(v, t, CultureInfo.InvariantCulture);
        }

        public override bool GetBoolean(int ordinal) => (bool)GetValue(ordinal);
        public override byte GetByte(int ordinal) => (byte)GetValue(ordinal);
        public override char GetChar(int ordinal) => (char)GetValue(ordinal);
        public override DateTime GetDateTime(int ordinal) => (DateTime)GetValue(ordinal);
        public override decimal GetDecimal(int ordinal) => (decimal)GetValue(ordinal);
        public override double GetDouble(int ordinal) => (double)GetValue(ordinal);
        public override float GetFloat(int ordinal) => (float)GetValue(ordinal);
        public override Guid GetGuid(int ordinal) => (Guid)GetValue(ordinal);
        public override short GetInt16(int ordinal) => (short)GetValue(ordinal);
        public override int GetInt32(int ordinal) => (int)GetValue(ordinal);
        public override long GetInt64(int ordinal) => (long)GetValue(ordinal);
        public override string GetString(int ordinal) => (string)GetValue(ordinal);
        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length) => r.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length);
        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length) => r.GetChars(ordinal, dataOffset, buffer, bufferOffset, length);
        public override string GetDataTypeName(int ordinal) => r.GetDataTypeName(ordinal);
        public override Type GetFieldType(int ordinal) => (ordinal < types.Length ? types[ordinal] : null) ?? r.GetFieldType(ordinal);
        public override string GetName(int ordinal) => r.GetName(ordinal);
        public override int GetOrdinal(string name) => r.GetOrdinal(name);
        public override bool IsDBNull(int ordinal) => r.IsDBNull(ordinal);
        public override int FieldCount => r.FieldCount;
        public override object this[int ordinal] => GetValue(ordinal);
        public override object this[string name] => GetValue(GetOrdinal(name));
        public override int RecordsAffected => r.RecordsAffected;
        public override bool HasRows => r.HasRows;
        public override bool IsClosed => r.IsClosed;
        public override int Depth => r.Depth;
        public override bool NextResult() => r.NextResult();
        public override bool Read() => r.Read();
        public override IEnumerator GetEnumerator() => new DbEnumerator(this);

        public override int GetValues(object[] values)
        {
            var n = Math.Min(values.Length, FieldCount);
            for (var i = 0; i < n; i++)
            {
                values[i] = GetValue(i);
            }
            return n;
        }

        public override void Close()
        {
            r.Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                r.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
