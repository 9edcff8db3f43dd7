/*
 * Decides whether a failed unit of work should be rerun by walking the whole exception tree,
 * including inner exceptions and every child of an AggregateException. An
 * OperationCanceledException ends the walk with no retry. The first exception that is a
 * concurrency conflict or a transient fault returns true. Database errors are recognized without
 * driver references: by type name suffix for concurrency conflicts, a public int Number for SQL
 * Server codes and a public string SqlState for PostgreSQL codes. The attempt number is not
 * consulted, so only the caller caps the attempts.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace BribeVik.Framework.Domain.Uow
{
    /// <summary>
    /// 工作单元默认重试策略
    /// 默认重试两类异常：数据库并发冲突（乐观锁），以及瞬时数据库/网络故障。
    /// 业务冲突、取消、校验失败等确定性异常一律不重试 —— 重跑只会必然失败。
    /// 数据库异常按类型名与头部属性识别：SqlServer 的 Number、PostgreSQL 的 SqlState，均可跨运行时反射获取，无需引用对应驱动包。
    /// </summary>
    public sealed class EDefaultUnitOfWorkRetryPolicy : IUnitOfWorkRetryPolicy
    {
        /// <summary>
        /// SQL Server 瞬时错误号。
        /// -2 命令超时，1205 死锁牺牲者，49918/49919/49920 可伸缩层资源不足。
        /// </summary>
        private static readonly HashSet<int> TransientErrorNumbers = new HashSet<int>
        {
            1204, 1205, 1222,
            -2, 40197, 40501, 40613, 49918, 49919, 49920
        };

        /// <summary>
        /// PostgreSQL 瞬时 SQLSTATE。
        /// 40001 串行化失败，40P01 死锁，55P03 等待锁超时。
        /// </summary>
        private static readonly HashSet<string> TransientSqlStates = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "40001", "40P01", "55P03"
        };

        /// <summary>
        /// The policy holds no per-call state, so a single shared instance serves every caller.
        /// </summary>
        public static EDefaultUnitOfWorkRetryPolicy Instance { get; } = new EDefaultUnitOfWorkRetryPolicy();

        public bool ShouldRetry(Exception exception, int failedAttempt)
        {
            if (exception == null)
            {
                return false;
            }

            // When a tree holds both kinds, visiting order decides the result: a transient error
            // popped before a cancellation yields true.
            foreach (var candidate in Flatten(exception))
            {
                if (candidate is OperationCanceledException)
                {
                    return false;
                }

                if (IsConcurrencyConflict(candidate) || IsTransient(candidate))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool IsConcurrencyConflict(Exception exception)
        {
            // This is an ordinal suffix match, so any exception type whose name ends this way
            // counts, whatever its namespace.
            return exception.GetType().Name.EndsWith("DbUpdateConcurrencyException", StringComparison.Ordinal);
        }

        private static bool IsTransient(Exception exception)
        {
            if (exception is TimeoutException)
            {
                return true;
            }

            var number = TryGetProperty(exception, "Number");
            // Number must be a boxed int, so a property of another type is ignored. Example:
            // Number 1205 returns true and 547 does not.
            if (number is int errorNumber && TransientErrorNumbers.Contains(errorNumber))
            {
                return true;
            }

            // The set compares case-insensitively, so "40p01" matches as well as "40P01".
            return TryGetProperty(exception, "SqlState") is string sqlState &&
                   TransientSqlStates.Contains(sqlState);
        }

        /// <summary>
        /// 展开异常链，连同聚合异常内部的全部子异常一起检查。
        /// 深度优先，单条异常链最多会被逐层深入——对反射属性而言这是可接受的开销。
        /// </summary>
        private static IEnumerable<Exception> Flatten(Exception exception)
        {
            // Traversal is depth-first from a stack. For an AggregateException with children [A,
            // B], the order is the aggregate, then B and its chain, then A. The aggregate's own
            // InnerException is not pushed separately because it is InnerExceptions[0].
            var pending = new Stack<Exception>();
            pending.Push(exception);

            while (pending.Count > 0)
            {
                var current = pending.Pop();
                yield return current;

                if (current is AggregateException aggregate)
                {
                    foreach (var inner in aggregate.InnerExceptions)
                    {
                        pending.Push(inner);
                    }
                    continue;
                }

                if (current.InnerException != null)
                {
                    pending.Push(current.InnerException);
                }
            }
        }

        private static object TryGetProperty(Exception exception, string propertyName)
        {
            try
            {
                // Any reflection failure, such as a throwing getter or an ambiguous property name,
                // yields null, which then counts as not transient.
                return exception.GetType().GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public)?.GetValue(exception);
            }
            catch
            {
                return null;
            }
        }
    }
}
