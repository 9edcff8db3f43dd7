/*
 * Describes one sort key and its direction for an entity query. Apply folds an array of these
 * items into a single OrderBy/ThenBy chain, skipping null entries. ToString renders an item as
 * text such as "x.Name DESC".
 */
using System;
using System.Linq;
using System.Linq.Expressions;

namespace BribeVik.Framework.Domain.Repositories
{
    /// <summary>
    /// 排序项：排序键选择器与排序方向。
    /// </summary>
    public sealed class ESortItem<TEntity> where TEntity : class
    {
        /// <summary>
        /// 创建排序项。
        /// </summary>
        /// <param name="expression">排序键选择器（进入 OrderBy / ThenBy）。</param>
        /// <param name="direction">排序方向。</param>
        public ESortItem(Expression<Func<TEntity, object>> expression,
            ESortDirection direction = ESortDirection.Ascending)
        {
            // A null selector is rejected here, so every constructed item carries an expression.
            Expression = expression ?? throw new ArgumentNullException(nameof(expression));
            Direction = direction;
        }

        /// <summary>
        /// 排序键选择器（进入 OrderBy / ThenBy）。
        /// </summary>
        public Expression<Func<TEntity, object>> Expression { get; }

        /// <summary>
        /// 排序方向。
        /// </summary>
        public ESortDirection Direction { get; }

        /// <summary>
        /// 快捷构造升序排序项。
        /// </summary>
        public static ESortItem<TEntity> Asc(Expression<Func<TEntity, object>> expression)
        {
            return new ESortItem<TEntity>(expression, ESortDirection.Ascending);
        }

        /// <summary>
        /// 快捷构造降序排序项。
        /// </summary>
        public static ESortItem<TEntity> Desc(Expression<Func<TEntity, object>> expression)
        {
            return new ESortItem<TEntity>(expression, ESortDirection.Descending);
        }

        /// <summary>
        /// 将排序项按顺序应用到查询：
        /// 第一个排序项使用 OrderBy/OrderByDescending，其后使用 ThenBy/ThenByDescending。
        /// 前面的排序项为主键，后面的排序项成为次级排序键（平局时再比较）。
        /// 当所有排序项都为空（null / 0 项）时直接返回原查询。
        /// </summary>
        public static IQueryable<TEntity> Apply(IQueryable<TEntity> query, params ESortItem<TEntity>[] sorts)
        {
            if (query == null)
            {
                throw new ArgumentNullException(nameof(query));
            }
            // A null or empty array leaves the query untouched, with no ordering applied.
            if (sorts == null || sorts.Length == 0)
            {
                return query;
            }
            IOrderedQueryable<TEntity> ordered = null;
            foreach (var sort in sorts)
            {
                // Null items are skipped without breaking the chain. For [null, Asc(a), Desc(b)],
                // the first usable item becomes OrderBy(a) and the next becomes
                // ThenByDescending(b).
                if (sort == null || sort.Expression == null)
                {
                    continue;
                }
                // OrderFirst is used only while nothing has been ordered yet. Every later item
                // extends the existing ordering with ThenBy, so earlier items take precedence;
                // calling OrderBy again would replace the earlier ordering instead.
                ordered = ordered == null
                    ? OrderFirst(query, sort)
                    : OrderNext(ordered, sort);
            }
            // When every item was null, the original query is returned unordered.
            return ordered ?? query;
        }

        private static IOrderedQueryable<TEntity> OrderFirst(IQueryable<TEntity> query, ESortItem<TEntity> sort)
        {
            return sort.Direction == ESortDirection.Descending
                ? query.OrderByDescending(sort.Expression)
                : query.OrderBy(sort.Expression);
        }

        private static IOrderedQueryable<TEntity> OrderNext(IOrderedQueryable<TEntity> query, ESortItem<TEntity> sort)
        {
            return sort.Direction == ESortDirection.Descending
                ? query.ThenByDescending(sort.Expression)
                : query.ThenBy(sort.Expression);
        }

        /// <inheritdoc />
        public override string ToString()
        {
            // Any direction other than Descending prints as ASC.
            var direction = Direction == ESortDirection.Descending ? "DESC" : "ASC";
            return $"{Describe(Expression.Body)} {direction}";
        }

        private static string Describe(Expression body)
        {
            // Expression<Func<TEntity, object>> 的值类型键选择器会被编译器包一层
            // Convert（box 转换），这里剥掉以得到直观的成员名。
            if (body is UnaryExpression unary && unary.NodeType == ExpressionType.Convert)
            {
                // Recurses so that stacked Convert nodes are all removed. For x => x.Age on an int
                // property, the text is x.Age instead of a Convert wrapper around it.
                return Describe(unary.Operand);
            }
            return body.ToString();
        }
    }
}
