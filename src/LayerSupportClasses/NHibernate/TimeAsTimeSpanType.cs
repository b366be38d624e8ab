/*
 * Lets NHibernate map a TimeSpan property to a SQL time column. TimeSpan values are immutable
 * structs, so copy, cache and merge operations pass them through unchanged. Reads and writes only
 * translate between null and DBNull. Both the DbDataReader/DbCommand and the
 * IDataReader/IDbCommand overloads follow the same logic.
 */
using NHibernate.Engine;
using NHibernate.SqlTypes;
using NHibernate.UserTypes;
using System;
using System.Data;
using System.Data.Common;

namespace QuaraDor.Practices.LayerSupportClasses.NHibernate
{
    public class TimeAsTimeSpanType : IUserType
    {
        #region IUserType Members

        public SqlType[] SqlTypes => new SqlType[] { SqlTypeFactory.Time };

        public Type ReturnedType => typeof(TimeSpan);

        public bool IsMutable => false;

        public object DeepCopy(object value)
        {
            // Unboxing and reboxing yields an equal value. Immutability means no deeper copy is
            // needed.
            return value == null ? null : (TimeSpan)value;
        }

        public object Replace(object original, object target, object owner)
        {
            // Because values are immutable, merging returns the detached value itself.
            return original;
        }

        public object Assemble(object cached, object owner)
        {
            return cached;
        }

        public object Disassemble(object value)
        {
            return value;
        }

        /// <summary>
        /// 'new' hides the static object.Equals(object, object). Two nulls compare equal, and a
        /// single null is unequal to any value.
        /// </summary>
        public new bool Equals(object x, object y)
        {
            if (x == null || y == null)
                return x == y;

            return x.Equals(y);
        }

        /// <summary>
        /// Expects a non-null value. A null argument throws.
        /// </summary>
        public int GetHashCode(object x)
        {
            return x.GetHashCode();
        }

        public object NullSafeGet(DbDataReader rs, string[] names, ISessionImplementor session, object owner)
        {
            // Only the first column name is used. The provider must return a TimeSpan for the time
            // column, or the cast throws.
            object value = rs[names[0]];
            if (value == DBNull.Value)
            {
                return null;
            }
            return (TimeSpan)value;
        }

        public void NullSafeSet(DbCommand cmd, object value, int index, ISessionImplementor session)
        {
            DbParameter parameter = cmd.Parameters[index];
            // A null property is stored as DBNull, so the column is written as SQL NULL.
            if (value == null)
            {
                parameter.Value = DBNull.Value;
            }
            else
            {
                parameter.Value = value;
            }
        }

        /// <summary>
        /// Same logic as the DbDataReader overload above.
        /// </summary>
        public object NullSafeGet(IDataReader rs, string[] names, object owner)
        {
            object value = rs[names[0]];
            if (value == DBNull.Value)
            {
                return null;
            }
            return (TimeSpan)value;
        }

        public void NullSafeSet(IDbCommand cmd, object value, int index)
        {
            IDataParameter parameter = (IDataParameter)cmd.Parameters[index];
            if (value == null)
            {
                parameter.Value = DBNull.Value;
            }
            else
            {
                parameter.Value = value;
            }
        }

        #endregion
    }
}
