// Stand-in for MySql.Data.Entity (MySql.Data.EntityFramework): turns EF6 command trees into MySQL.
// It knows the expressions that the program's queries and saves produce; every value goes in as a
// parameter.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Data.Entity.Core.Metadata.Edm;
using System.Linq;
using System.Text;
using MySql.Data.MySqlClient;

namespace MySql.Data.Entity
{
    internal class MySqlSqlGenerator
    {
        /// <summary>
        /// One SELECT being built. Nodes of the tree are folded into it while the SQL stays the
        /// same; otherwise it becomes a derived table of the next one.
        /// </summary>
        private class SqlSelect
        {
            public string From;
            public List<KeyValuePair<string, string>> Columns = new List<KeyValuePair<string, string>>();
            public string Where;
            public string GroupBy;
            /// <summary>
            /// The sort keys, each an SQL expression and whether it sorts ascending.
            /// </summary>
            public List<KeyValuePair<string, bool>> OrderBy;
            public string Limit;
            public bool Distinct;
            public bool Grouped;

            public string Column(string name)
            {
                return Columns.First(c => c.Key == name).Value;
            }

            public string ToSql()
            {
                var sql = new StringBuilder("SELECT ");
                if (Distinct) sql.Append("DISTINCT ");
                sql.Append(string.Join(", ", Columns.Select(c => c.Value + " AS " + Quote(c.Key))));
                sql.Append(" FROM ").Append(From);
                if (Where != null) sql.Append(" WHERE ").Append(Where);
                if (GroupBy != null) sql.Append(" GROUP BY ").Append(GroupBy);
                if (OrderBy != null) sql.Append(" ORDER BY ").Append(string.Join(", ", OrderBy.Select(k => k.Key + (k.Value ? " ASC" : " DESC"))));
                if (Limit != null) sql.Append(" LIMIT ").Append(Limit);
                return sql.ToString();
            }
        }

        private readonly MySqlCommand command;
        /// <summary>
        /// The SELECT whose columns each variable of the tree stands for.
        /// </summary>
        private readonly Dictionary<string, SqlSelect> variables = new Dictionary<string, SqlSelect>();
        /// <summary>
        /// The target of an insert, update or delete, whose columns are written without a table.
        /// </summary>
        private string targetVariable;
        private int aliasCount;

        public MySqlSqlGenerator(MySqlCommand command)
        {
            this.command = command;
        }

        public string Generate(DbCommandTree commandTree)
        {
            switch (commandTree)
            {
                case DbQueryCommandTree query:
                    return Relation(query.Query, NextAlias()).ToSql();
                case DbInsertCommandTree insert:
                    return Insert(insert);
                case DbUpdateCommandTree update:
                    targetVariable = update.Target.VariableName;
                    return "UPDATE " + TableName(update.Target) + " SET " +
                           string.Join(", ", update.SetClauses.Cast<DbSetClause>().Select(c => Scalar(c.Property) + " = " + Scalar(c.Value))) +
                           " WHERE " + Scalar(update.Predicate);
                case DbDeleteCommandTree delete:
                    targetVariable = delete.Target.VariableName;
                    return "DELETE FROM " + TableName(delete.Target) + " WHERE " + Scalar(delete.Predicate);
                default:
                    throw new NotSupportedException($"The MySQL stand-in does not translate {commandTree.CommandTreeKind} commands.");
            }
        }

        private string Insert(DbInsertCommandTree insert)
        {
            targetVariable = insert.Target.VariableName;
            var table = TableName(insert.Target);
            var clauses = insert.SetClauses.Cast<DbSetClause>().ToList();
            var sql = "INSERT INTO " + table + " (" + string.Join(", ", clauses.Select(c => Scalar(c.Property))) +
                      ") VALUES (" + string.Join(", ", clauses.Select(c => Scalar(c.Value))) + ")";
            if (insert.Returning == null) return sql;

            // The values the database generated, read back through the new row's identity.
            var entityType = (EntityType)((DbScanExpression)insert.Target.Expression).Target.ElementType;
            var identity = entityType.KeyProperties.First(p => p.StoreGeneratedPattern == StoreGeneratedPattern.Identity);
            var returning = new SqlSelect
            {
                From = table,
                Columns = Columns(insert.Returning),
                Where = Quote(identity.Name) + " = LAST_INSERT_ID()"
            };
            return sql + "; " + returning.ToSql();
        }

        /// <summary>
        /// Only scans, filters, sorts, projections, limits, distinct and group-by are translated.
        /// Joins, apply, skip, union and the other set operations throw NotSupportedException,
        /// whereas the MySQL provider translates them.
        /// </summary>
        private SqlSelect Relation(DbExpression expression, string alias)
        {
            SqlSelect select;
            switch (expression)
            {
                case DbScanExpression scan:
                    select = new SqlSelect { From = TableName(scan.Target) + " AS " + Quote(alias) };
                    foreach (var property in scan.Target.ElementType.Members.OfType<EdmProperty>())
                    {
                        select.Columns.Add(new KeyValuePair<string, string>(property.Name, Quote(alias) + "." + Quote(property.Name)));
                    }
                    return select;
                case DbFilterExpression filter:
                    select = Input(filter.Input, s => s.Limit == null && !s.Distinct && !s.Grouped);
                    var predicate = Scalar(filter.Predicate);
                    select.Where = select.Where == null ? predicate : "(" + select.Where + " AND " + predicate + ")";
                    return select;
                case DbSortExpression sort:
                    select = Input(sort.Input, s => s.Limit == null);
                    select.OrderBy = sort.SortOrder.Select(k => new KeyValuePair<string, bool>(Scalar(k.Expression), k.Ascending)).ToList();
                    return select;
                case DbProjectExpression project:
                    select = Input(project.Input, s => !s.Distinct);
                    select.Columns = Columns(project.Projection);
                    return select;
                case DbLimitExpression limit:
                    select = Relation(limit.Argument, alias);
                    if (select.Limit != null) select = Wrap(select, NextAlias());
                    select.Limit = ((DbConstantExpression)limit.Limit).Value.ToString();
                    return select;
                case DbDistinctExpression distinct:
                    select = Relation(distinct.Argument, alias);
                    if (select.Limit != null) select = Wrap(select, NextAlias());
                    select.Distinct = true;
                    return select;
                case DbGroupByExpression groupBy:
                    return GroupBy(groupBy);
                default:
                    throw new NotSupportedException($"The MySQL stand-in does not translate {expression.ExpressionKind} in a query.");
            }
        }

        /// <summary>
        /// The SELECT of a binding's input, folded when canFold allows it and a derived table
        /// otherwise.
        /// </summary>
        private SqlSelect Input(DbExpressionBinding binding, Func<SqlSelect, bool> canFold)
        {
            var select = Relation(binding.Expression, binding.VariableName);
            if (!canFold(select)) select = Wrap(select, binding.VariableName);
            variables[binding.VariableName] = select;
            return select;
        }

        private SqlSelect GroupBy(DbGroupByExpression groupBy)
        {
            var select = Relation(groupBy.Input.Expression, groupBy.Input.VariableName);
            if (select.Limit != null || select.Distinct || select.Grouped) select = Wrap(select, groupBy.Input.VariableName);
            variables[groupBy.Input.VariableName] = select;
            variables[groupBy.Input.GroupVariableName] = select;

            var rowType = (RowType)((CollectionType)groupBy.ResultType.EdmType).TypeUsage.EdmType;
            var keys = groupBy.Keys.Select(Scalar).ToList();
            var columns = keys.Select((k, i) => new KeyValuePair<string, string>(rowType.Properties[i].Name, k)).ToList();
            columns.AddRange(groupBy.Aggregates.Select((a, i) => new KeyValuePair<string, string>(rowType.Properties[keys.Count + i].Name, Aggregate(a))));
            select.Columns = columns;
            select.GroupBy = keys.Count > 0 ? string.Join(", ", keys) : null;
            select.OrderBy = null;
            select.Grouped = true;
            return select;
        }

        private string Aggregate(DbAggregate aggregate)
        {
            if (!(aggregate is DbFunctionAggregate functionAggregate))
            {
                throw new NotSupportedException("The MySQL stand-in translates function aggregates only.");
            }
            var name = functionAggregate.Function.Name.ToUpperInvariant();
            if (name == "BIGCOUNT") name = "COUNT";
            return name + "(" + (functionAggregate.Distinct ? "DISTINCT " : "") + Scalar(functionAggregate.Arguments[0]) + ")";
        }

        /// <summary>
        /// A SELECT from the inner one as a derived table. The order of the inner rows is kept by
        /// sorting on the columns it sorted by, as a derived table's own order does not hold.
        /// </summary>
        private SqlSelect Wrap(SqlSelect inner, string alias)
        {
            var order = inner.OrderBy;
            // Inside, the sort only decides which rows a LIMIT keeps; the order itself is kept by
            // the outer SELECT, since a derived table's order does not hold.
            if (inner.Limit == null) inner.OrderBy = null;
            var select = new SqlSelect { From = "(" + inner.ToSql() + ") AS " + Quote(alias) };
            foreach (var column in inner.Columns)
            {
                select.Columns.Add(new KeyValuePair<string, string>(column.Key, Quote(alias) + "." + Quote(column.Key)));
            }
            if (order != null && order.All(k => inner.Columns.Any(c => c.Value == k.Key)))
            {
                select.OrderBy = order.Select(k => new KeyValuePair<string, bool>(
                    Quote(alias) + "." + Quote(inner.Columns.First(c => c.Value == k.Key).Key), k.Value)).ToList();
            }
            return select;
        }

        private List<KeyValuePair<string, string>> Columns(DbExpression projection)
        {
            if (projection is DbNewInstanceExpression newInstance && newInstance.ResultType.EdmType is RowType rowType)
            {
                return rowType.Properties.Select((p, i) => new KeyValuePair<string, string>(p.Name, Scalar(newInstance.Arguments[i]))).ToList();
            }
            return new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("C1", Scalar(projection)) };
        }

        /// <summary>
        /// Only property references, constants, parameters, null, comparisons, AND, OR, NOT and IS
        /// NULL are translated. Arithmetic, function calls, LIKE, CASE and casts throw
        /// NotSupportedException, whereas the MySQL provider turns them into SQL.
        /// </summary>
        private string Scalar(DbExpression expression)
        {
            switch (expression)
            {
                case DbPropertyExpression property when property.Instance is DbVariableReferenceExpression variable:
                    if (variable.VariableName == targetVariable) return Quote(property.Property.Name);
                    return variables.TryGetValue(variable.VariableName, out var select)
                        ? select.Column(property.Property.Name)
                        : Quote(variable.VariableName) + "." + Quote(property.Property.Name);
                case DbConstantExpression constant:
                    return AddParameter(constant.Value, constant.ResultType);
                case DbParameterReferenceExpression parameter:
                    return "@" + parameter.ParameterName;
                case DbNullExpression _:
                    return "NULL";
                case DbComparisonExpression comparison:
                    return "(" + Scalar(comparison.Left) + " " + ComparisonOperator(comparison.ExpressionKind) + " " + Scalar(comparison.Right) + ")";
                case DbAndExpression and:
                    return "(" + Scalar(and.Left) + " AND " + Scalar(and.Right) + ")";
                case DbOrExpression or:
                    return "(" + Scalar(or.Left) + " OR " + Scalar(or.Right) + ")";
                case DbNotExpression not:
                    return "(NOT " + Scalar(not.Argument) + ")";
                case DbIsNullExpression isNull:
                    return "(" + Scalar(isNull.Argument) + " IS NULL)";
                default:
                    throw new NotSupportedException($"The MySQL stand-in does not translate {expression.ExpressionKind}.");
            }
        }

        private static string ComparisonOperator(DbExpressionKind kind)
        {
            switch (kind)
            {
                case DbExpressionKind.Equals: return "=";
                case DbExpressionKind.NotEquals: return "<>";
                case DbExpressionKind.GreaterThan: return ">";
                case DbExpressionKind.GreaterThanOrEquals: return ">=";
                case DbExpressionKind.LessThan: return "<";
                default: return "<=";
            }
        }

        private string AddParameter(object value, TypeUsage type)
        {
            var name = "p" + command.Parameters.Count;
            command.Parameters.Add(new MySqlParameter { ParameterName = name, DbType = DbTypeOf(type), Value = value ?? DBNull.Value });
            return "@" + name;
        }

        private string NextAlias()
        {
            return "t" + ++aliasCount;
        }

        /// <summary>
        /// Any kind not listed, such as DateTime, Decimal, Double or Guid, is sent as
        /// DbType.String, whereas the MySQL provider gives each its own parameter type.
        /// </summary>
        public static DbType DbTypeOf(TypeUsage type)
        {
            switch (((PrimitiveType)type.EdmType).PrimitiveTypeKind)
            {
                case PrimitiveTypeKind.Int32: return DbType.Int32;
                case PrimitiveTypeKind.Int64: return DbType.Int64;
                case PrimitiveTypeKind.Binary: return DbType.Binary;
                case PrimitiveTypeKind.Boolean: return DbType.Boolean;
                default: return DbType.String;
            }
        }

        public static string Quote(string name)
        {
            return "`" + name.Replace("`", "``") + "`";
        }

        private static string TableName(DbExpressionBinding target)
        {
            return TableName(((DbScanExpression)target.Expression).Target);
        }

        private static string TableName(EntitySetBase entitySet)
        {
            return Quote(entitySet.Table ?? entitySet.Name);
        }

        /// <summary>
        /// CREATE TABLE for every table of the store model that is missing.
        /// </summary>
        public static string CreateTablesScript(StoreItemCollection storeItemCollection)
        {
            var script = new StringBuilder();
            foreach (var entitySet in storeItemCollection.GetItems<EntityContainer>().SelectMany(c => c.BaseEntitySets.OfType<EntitySet>()))
            {
                var columns = entitySet.ElementType.Properties.Select(p =>
                    Quote(p.Name) + " " + p.TypeName + (p.TypeName == "varchar" ? "(" + p.MaxLength + ")" : "") +
                    (p.Nullable ? " NULL" : " NOT NULL") +
                    (p.StoreGeneratedPattern == StoreGeneratedPattern.Identity ? " AUTO_INCREMENT" : ""));
                var keys = string.Join(", ", entitySet.ElementType.KeyProperties.Select(p => Quote(p.Name)));
                // Only the columns and the primary key are written. The model's associations give
                // no foreign key constraints here, whereas the MySQL provider's create script adds
                // them.
                script.Append("CREATE TABLE IF NOT EXISTS ").Append(TableName(entitySet)).Append(" (")
                      .Append(string.Join(", ", columns)).Append(", PRIMARY KEY (").Append(keys)
                      .Append(")) DEFAULT CHARSET=utf8mb4;\n");
            }
            return script.ToString();
        }
    }
}
