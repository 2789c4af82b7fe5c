/*
 * Database helpers: IsDbNullOrEmpty treats null, DBNull.Value and any value whose ToString is
 * empty as empty, and NormalizeSQLDateTime clamps a date into the shared SQL Server bounds, so
 * 0001-01-01 becomes 1800-01-01 while null stays null.
 */
using System;

namespace Draberel.Common.CommonUtilities
{
    public static class DataUtilities
    {
        public static DateTime MinSqlDateTime
        {
            get { return CommonUtilities.Constants.MinSqlServerDateTime;}
        }
        public static bool IsDbNullOrEmpty(object o)
        {
            return o == null || o == DBNull.Value || o.ToString() == string.Empty;
        }

        public static DateTime? NormalizeSQLDateTime(DateTime? dateTime)
        {
            if (dateTime == null)
                return null;
            
            if (dateTime < CommonUtilities.Constants.MinSqlServerDateTime)
                return CommonUtilities.Constants.MinSqlServerDateTime;
            if (dateTime > CommonUtilities.Constants.MaxSqlServerDateTime)
                return CommonUtilities.Constants.MaxSqlServerDateTime;
            
            return dateTime;
        }
    }
}
