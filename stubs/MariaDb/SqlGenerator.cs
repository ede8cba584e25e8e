// Stand-in for the EF6 MySQL provider (MySql.Data.Entity), which is not served here: SQL generation for MariaDB from EF command trees.
using System;
using System.Collections.Generic;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Data.Entity.Core.Metadata.Edm;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Stubs.MariaDb
{
    internal class Row : List<KeyValuePair<string, object>>
    {
        public object this[string name] => this.First(p => p.Key == name).Value;

        public void Add(string name, object value)
        {
            Add(new KeyValuePair<string, object>(name, value));
        }
    }

    internal class Block
    {
        public string From;
        public object Shape;
        public List<string> Where = new List<string>();
        public List<KeyValuePair<string, bool>> Orders = new List<KeyValuePair<string, bool>>();
        public string Limit;
        public bool Projected, IsJoin;

        public bool Limited => Limit != null;
        public bool Pure => Where.Count == 0 && !Projected && Orders.Count == 0 && !Limited;
    }

    internal class SqlGenerator
    {
        const int Top = 0, Derived = 1, Sub = 2;

        readonly Dictionary<string, object> vars = new Dictionary<string, object>();
        public readonly List<ParamDef> Params = new List<ParamDef>();
        bool dml;
        int aliases;

        public string Query(DbExpression query)
        {
            return Sql(Rel(query), Top, out _, out _);
        }

        public string Modification(DbModificationCommandTree tree, out DbExpression returning)
        {
            dml = true;
            var set = ((DbScanExpression)tree.Target.Expression).Target;
            var table = Table(set);
            var columns = new Row();
            foreach (var p in set.ElementType.Members.OfType<EdmProperty>())
            {
                columns.Add(p.Name, Q(p.Name));
            }
            vars[tree.Target.VariableName] = columns;
            var keys = set.ElementType.KeyMembers.Select(k => k.Name).ToList();
            if (tree is DbInsertCommandTree insert)
            {
                returning = insert.Returning;
                var values = insert.SetClauses.Cast<DbSetClause>().ToDictionary(s => ((DbPropertyExpression)s.Property).Property.Name, s => Scalar(s.Value));
                var sql = "INSERT INTO " + table + " (" + string.Join(", ", values.Keys.Select(Q)) + ") VALUES (" + string.Join(", ", values.Values) + ")";
                return returning == null ? sql : sql + ";\nSELECT " + Returning(returning) + " FROM " + table + " WHERE " +
                    string.Join(" AND ", keys.Select(k => Q(k) + " = " + (values.TryGetValue(k, out var v) ? v : "LAST_INSERT_ID()")));
            }
            if (tree is DbUpdateCommandTree update)
            {
                returning = update.Returning;
                var sets = update.SetClauses.Cast<DbSetClause>().Select(s => Scalar(s.Property) + " = " + Scalar(s.Value)).ToList();
                var where = Scalar(update.Predicate);
                var sql = "UPDATE " + table + " SET " + (sets.Count > 0 ? string.Join(", ", sets) : Q(keys[0]) + " = " + Q(keys[0])) + " WHERE " + where;
                return returning == null ? sql : sql + ";\nSELECT " + Returning(returning) + " FROM " + table + " WHERE " + where;
            }
            returning = null;
            return "DELETE FROM " + table + " WHERE " + Scalar(((DbDeleteCommandTree)tree).Predicate);
        }

        string Returning(DbExpression e)
        {
            return string.Join(", ", ((Row)Val(e)).Select(p => p.Value + " AS " + Q(p.Key)));
        }

        static string Q(string name)
        {
            return "`" + name.Replace("`", "``") + "`";
        }

        static string Table(EntitySetBase set)
        {
            return Q(set.Table ?? set.Name);
        }

        string NewAlias()
        {
            return "t" + ++aliases;
        }

        string Sql(Block b, int mode, out object shape, out List<KeyValuePair<string, bool>> carried)
        {
            var cols = new List<string>();
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            shape = Alias(b.Shape, "C", cols, used);
            carried = new List<KeyValuePair<string, bool>>();
            if (mode == Derived)
            {
                foreach (var o in b.Orders)
                {
                    carried.Add(new KeyValuePair<string, bool>((string)Alias(o.Key, "O", cols, used), o.Value));
                }
            }
            var s = new StringBuilder("SELECT ");
            s.Append(string.Join(", ", cols)).Append(" FROM ").Append(b.From);
            if (b.Where.Count > 0)
            {
                s.Append(" WHERE ").Append(string.Join(" AND ", b.Where));
            }
            if (b.Orders.Count > 0 && (mode == Top || b.Limited))
            {
                s.Append(" ORDER BY ").Append(string.Join(", ", b.Orders.Select(o => o.Key + (o.Value ? " ASC" : " DESC"))));
            }
            if (b.Limited)
            {
                s.Append(" LIMIT ").Append(b.Limit);
            }
            return s.ToString();
        }

        static object Alias(object shape, string name, List<string> cols, HashSet<string> used)
        {
            if (shape is Row row)
            {
                var aliased = new Row();
                foreach (var p in row)
                {
                    aliased.Add(p.Key, Alias(p.Value, p.Key, cols, used));
                }
                return aliased;
            }
            var alias = name;
            for (var i = 1; !used.Add(alias); i++)
            {
                alias = name + i;
            }
            cols.Add(shape + " AS " + Q(alias));
            return alias;
        }

        static object Rebase(object shape, string table)
        {
            if (shape is Row row)
            {
                var rebased = new Row();
                foreach (var p in row)
                {
                    rebased.Add(p.Key, Rebase(p.Value, table));
                }
                return rebased;
            }
            return table + "." + Q((string)shape);
        }

        Block Wrap(Block b, bool keepOrders = true)
        {
            var t = NewAlias();
            var sql = Sql(b, keepOrders ? Derived : Sub, out var shape, out var carried);
            var w = new Block { From = "(" + sql + ") AS " + t, Shape = Rebase(shape, t) };
            foreach (var o in carried)
            {
                w.Orders.Add(new KeyValuePair<string, bool>(t + "." + Q(o.Key), o.Value));
            }
            return w;
        }

        Block Input(DbExpressionBinding binding, Func<Block, bool> mustWrap)
        {
            var b = Rel(binding.Expression);
            if (mustWrap(b))
            {
                b = Wrap(b);
            }
            vars[binding.VariableName] = b.Shape;
            return b;
        }

        Block JoinInput(DbExpressionBinding binding, bool nested)
        {
            var b = Rel(binding.Expression);
            if (!b.Pure)
            {
                b = Wrap(b, false);
            }
            vars[binding.VariableName] = b.Shape;
            if (nested && b.IsJoin)
            {
                b.From = "(" + b.From + ")";
            }
            return b;
        }

        List<KeyValuePair<string, bool>> Orders(IEnumerable<DbSortClause> clauses)
        {
            return clauses.Where(c => !(c.Expression is DbConstantExpression || c.Expression is DbParameterReferenceExpression || c.Expression is DbNullExpression))
                .Select(c => new KeyValuePair<string, bool>(Scalar(c.Expression), c.Ascending)).ToList();
        }

        Block Rel(DbExpression e)
        {
            switch (e)
            {
                case DbScanExpression scan:
                {
                    var t = NewAlias();
                    var row = new Row();
                    foreach (var p in scan.Target.ElementType.Members.OfType<EdmProperty>())
                    {
                        row.Add(p.Name, t + "." + Q(p.Name));
                    }
                    return new Block { From = Table(scan.Target) + " AS " + t, Shape = row };
                }
                case DbFilterExpression filter:
                {
                    var b = Input(filter.Input, x => x.Limited);
                    b.Where.Add(Scalar(filter.Predicate));
                    return b;
                }
                case DbProjectExpression project:
                {
                    var b = Input(project.Input, x => false);
                    b.Shape = Val(project.Projection);
                    b.Projected = true;
                    return b;
                }
                case DbSortExpression sort:
                {
                    var b = Input(sort.Input, x => x.Limited);
                    b.Orders = Orders(sort.SortOrder);
                    return b;
                }
                case DbLimitExpression limit:
                {
                    var b = Rel(limit.Argument);
                    if (b.Limit != null)
                    {
                        b = Wrap(b);
                    }
                    b.Limit = Scalar(limit.Limit);
                    return b;
                }
                case DbJoinExpression join:
                {
                    if (join.ExpressionKind == DbExpressionKind.FullOuterJoin)
                    {
                        // Full outer joins throw here; the MySql.Data.Entity generator also
                        // handles expression kinds that fall through to the throw below, such as
                        // GroupBy, Distinct, Skip and UnionAll.
                        break;
                    }
                    var l = JoinInput(join.Left, false);
                    var r = JoinInput(join.Right, true);
                    var kind = join.ExpressionKind == DbExpressionKind.InnerJoin ? " INNER JOIN " : " LEFT OUTER JOIN ";
                    return new Block
                    {
                        From = l.From + kind + r.From + " ON " + Scalar(join.JoinCondition),
                        Shape = new Row { { join.Left.VariableName, l.Shape }, { join.Right.VariableName, r.Shape } },
                        IsJoin = true
                    };
                }
            }
            // Any relational expression other than scan, filter, project, sort, limit and inner or
            // left outer join ends here, so LINQ queries that group, page with Skip, union or use
            // Distinct fail when SQL is generated.
            throw new NotSupportedException("MariaDB SQL generation does not support " + e.ExpressionKind + " here");
        }

        object Val(DbExpression e)
        {
            switch (e)
            {
                case DbVariableReferenceExpression v:
                    return vars[v.VariableName];
                case DbPropertyExpression p:
                    return ((Row)Val(p.Instance))[p.Property.Name];
                case DbNewInstanceExpression n when n.ResultType.EdmType is RowType rt:
                    var row = new Row();
                    for (var i = 0; i < n.Arguments.Count; i++)
                    {
                        row.Add(rt.Properties[i].Name, Val(n.Arguments[i]));
                    }
                    return row;
                default:
                    return Scalar(e);
            }
        }

        static string FirstLeaf(object v)
        {
            return v is Row row ? FirstLeaf(row[0].Value) : (string)v;
        }

        string Scalar(DbExpression e)
        {
            switch (e)
            {
                case DbVariableReferenceExpression _:
                case DbPropertyExpression _:
                    return FirstLeaf(Val(e));
                case DbConstantExpression c:
                    return dml ? Param(c.Value, c.ResultType) : Literal(c.Value);
                case DbNullExpression _:
                    return "NULL";
                case DbParameterReferenceExpression p:
                    return "@" + p.ParameterName;
                case DbComparisonExpression c:
                    return "(" + Scalar(c.Left) + " " + Comparison(c.ExpressionKind) + " " + Scalar(c.Right) + ")";
                case DbAndExpression a:
                    return "(" + Scalar(a.Left) + " AND " + Scalar(a.Right) + ")";
                case DbOrExpression o:
                    return "(" + Scalar(o.Left) + " OR " + Scalar(o.Right) + ")";
                case DbNotExpression n:
                    return "(NOT " + Scalar(n.Argument) + ")";
                case DbIsNullExpression n:
                    return "(" + FirstLeaf(Val(n.Argument)) + " IS NULL)";
                case DbCaseExpression c:
                    var s = new StringBuilder("CASE");
                    for (var k = 0; k < c.When.Count; k++)
                    {
                        s.Append(" WHEN ").Append(Scalar(c.When[k])).Append(" THEN ").Append(Scalar(c.Then[k]));
                    }
                    return s.Append(" ELSE ").Append(Scalar(c.Else)).Append(" END").ToString();
                case DbFunctionExpression f:
                    // The EF function name is only upper-cased and passed through, whereas
                    // MySql.Data.Entity maps canonical functions to MySQL ones; a canonical
                    // function without a MySQL function of the same name yields SQL that the
                    // server rejects.
                    return f.Function.Name.ToUpperInvariant() + "(" + string.Join(", ", f.Arguments.Select(Scalar)) + ")";
            }
            // Arithmetic, LIKE, IN, CAST, EXISTS and other scalar kinds not listed above throw
            // here, although the MySql.Data.Entity generator translates them.
            throw new NotSupportedException("MariaDB SQL generation does not support " + e.ExpressionKind);
        }

        static string Comparison(DbExpressionKind kind)
        {
            switch (kind)
            {
                case DbExpressionKind.Equals: return "=";
                case DbExpressionKind.NotEquals: return "<>";
                case DbExpressionKind.LessThan: return "<";
                case DbExpressionKind.LessThanOrEquals: return "<=";
                case DbExpressionKind.GreaterThan: return ">";
                default: return ">=";
            }
        }

        string Param(object value, TypeUsage type)
        {
            var name = "p" + Params.Count;
            Params.Add(new ParamDef { Name = name, Type = type, Value = value });
            return "@" + name;
        }

        static string Literal(object v)
        {
            switch (v)
            {
                case null:
                    return "NULL";
                case bool b:
                    return b ? "1" : "0";
                case string s:
                    return "'" + s.Replace("\\", "\\\\").Replace("'", "''") + "'";
                case IFormattable f:
                    return f.ToString(null, CultureInfo.InvariantCulture);
            }
            return v.ToString();
        }
    }
}
