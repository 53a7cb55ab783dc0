/*
 * Fills properties of any item list from stored ERP condition rows. For each item,
 * GetErpConditionExpr turns the item's values into a filter over ErpCondition, using Contains for
 * the text tests. Every row that passes the filter then writes its FieldValue into the item
 * property named by its FieldKey. Rows whose project method differs are skipped when an ID is
 * given.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using LorlaNor.Core;
using LorlaNor.Core.Infrastructure;
using EntityModel.Internal;
using Microsoft.Extensions.DependencyInjection;

namespace LorlaNor.Services.SourceOperations
{
    public static class SourceExtensions
    {
        /// <summary>
        /// Read once per type load. GetErpConditionExpr tries each of these names against the
        /// item's type.
        /// </summary>
        private static PropertyInfo[] conditionProps = typeof(ErpCondition).GetProperties();
        /// <summary>The conditions of one project method only, applied the same way.</summary>
        public static Task SetToErpConditions<T>(List<T> items, int projectMethodId) =>
            Task.FromResult(items.SetToConditions(projectMethodId));

        /// <summary>
        /// Changes the items in place and returns the same list. With a null projectMethodId, rows
        /// of every project method are applied.
        /// </summary>
        public static List<T> SetToConditions<T>(this List<T> items, int? projectMethodId = null)
        {
            // The repository is resolved inside this scope, so its query must be enumerated before
            // the scope is disposed at return.
            using var scope = EngineContext.Current.Resolve<IServiceScopeFactory>().CreateScope();
            var erpConditionRepo = scope.ServiceProvider.GetRequiredService<IQueryRepository<ErpCondition>>();
            foreach (var item in items)
            {
                Expression<Func<ErpCondition, bool>> expr = GetErpConditionExpr(item, typeof(T));
                var matchingConditions = erpConditionRepo.Table.Where(expr)
                    .Where(x => projectMethodId == null || x.ProjectMethodID == projectMethodId);
                foreach (var condition in matchingConditions)
                {
                    // FieldKey must name a property of T, and that property's type must accept
                    // FieldValue.
                    typeof(T).GetProperty(condition.FieldKey).SetValue(item, condition.FieldValue);
                }
            }
            return items;
        }
        /// <summary>
        /// Yields one clause per shared property that has a usable value. A row passes a clause
        /// when its column contains the value or is null, and it must pass every clause.
        /// </summary>
        private static Expression<Func<ErpCondition, bool>> GetErpConditionExpr(Object item, Type type)
        {
            // x parameteri
            var xParameter = Expression.Parameter(typeof(ErpCondition));
            Expression binExpr = null;
            foreach (var p in conditionProps)
            {
                if (type.GetProperty(p.Name) == null)
                {
                    continue;
                }
                var val = type.GetProperty(p.Name).GetValue(item);
                if (val == null || string.IsNullOrEmpty(val.ToString()))
                {
                    continue;
                }
                // A positive charge, e.g. 12.5, is matched as the text "VAR". A zero, negative or
                // non-numeric charge adds no clause.
                if (p.Name == "ServiceChargeWithVat" || p.Name == "CargoChargeWithVat") {
                    
                    
                    if (double.TryParse(val.ToString(), out double value)) {
                        if (value > 0)
                        {
                            val = "VAR";
                        }
                        else
                        {
                            continue;
                        }
                    }
                    else
                    {
                        continue;
                    }
                }
                // Only an Installment that parses as a positive number, e.g. "3", becomes a
                // criterion.
                if (p.Name == "Installment") {
                    if (double.TryParse(val.ToString(), out double value))
                    {
                        if (value <= 0)
                        {
                            continue;
                        }
                    }
                    else
                    {
                        continue;
                    }
                }


                //x => x.prop
                var left = Expression.Property(xParameter, p);
                // Because this is a substring test, "3" also matches "13". A null column works as
                // a wildcard.
                var binaryExpression = Expression.OrElse(Contains(left, val.ToString()), Expression.Equal(left, Expression.Constant(null, p.PropertyType)));
                if (binExpr != null)
                {
                    binExpr = Expression.And(binExpr, binaryExpression);
                }
                else
                {
                    binExpr = binaryExpression;
                }
            }
            // An item that offers no criterion matches no condition.
            return Expression.Lambda<Func<ErpCondition, bool>>(
                binExpr ?? Expression.Constant(false),
                parameters: xParameter
            );
        }
        private static Expression Contains(Expression left, string value)
        {
            var culture = new CultureInfo("tr-TR", false);
            var toLower = typeof(string).GetMethods().First(x => x.Name == "ToLower");
            var toLowerCallExpression = Expression.Call(left, toLower);
            // The left side must be a string property, since ToLower and Contains are string
            // methods.
            return Expression.Call(
                toLowerCallExpression,
                typeof(string).GetMethod("Contains", new Type[] { typeof(string) }),
                Expression.Constant(value.Replace("I", "i").ToLower(culture))
            );
        }
    }
}
