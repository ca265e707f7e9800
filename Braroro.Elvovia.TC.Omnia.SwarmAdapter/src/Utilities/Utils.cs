/*
 * Static helpers for rounding dates to a period and for getting a SQL Server link set up for the
 * Omnia database with text commands.
 */
using System;
using System.Data;
using Braroro.Elvovia.Libs.DependencyInjection;
using Braroro.Elvovia.TC.Libs.Abstractions.Extensions;
using Braroro.Elvovia.TC.Libs.DataAccess;
using Braroro.Elvovia.TC.Libs.DataAccess.SqlServerClient;

namespace Braroro.Elvovia.TC.Omnia.SwarmAdapter.Utilities {
    public static class Utils {
        /// <summary>
        /// Truncates to a whole multiple of timePeriod seconds counted from DateTime.MinValue, so
        /// it rounds down. For example, 10:07:45 with 300 gives 10:05:00. The result has an
        /// unspecified Kind, and a timePeriod of 0 throws DivideByZeroException.
        /// </summary>
        public static DateTime RoundUpDateByCustomPeriod(DateTime time, int timePeriod) {
            long modifier = (long)timePeriod * TimeSpan.TicksPerSecond;
            DateTime roundedTime = new DateTime(time.Ticks / modifier * modifier);
            return roundedTime;
        }

        /// <summary>
        /// Extension form that hands the work to RoundUpToPeriod.
        /// </summary>
        public static DateTime RoundUpDate(this DateTime time, int timePeriod) {
            return time.RoundUpToPeriod(timePeriod);
        }

        public static ISqlServerLink GetDbLink() {
            // Resolves the link from the dependency factory and sets CommandType to Text and
            // Database to "Omnia" on the resolved instance before returning it.
            var dbLink = ((IDependencyResolver)global::SwarmAdapter.DependencyFactory.Instance).Resolve<ISqlServerLink>();
            ((IDatabaseLink) dbLink).CommandType = CommandType.Text;
            ((IDatabaseLink) dbLink).Database = "Omnia";

            return dbLink;
        }
    }
}
