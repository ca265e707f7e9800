/*
 * Base of the Omnia data access objects: derived classes pass parameterized SQL, the injected
 * mapper turns rows into typed objects, and writes report whether any row changed.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Braroro.Elvovia.TC.Libs.Abstractions.Mapping;
using Braroro.Elvovia.TC.Omnia.SwarmAdapter.Utilities;

namespace Braroro.Elvovia.TC.Omnia.SwarmAdapter.Data.Omnia
{
    /// <summary>
    /// Runs SQL on the Omnia database and maps the rows it returns.
    /// </summary>
    public abstract class DAOBase
    {
        private readonly IMapperResolver mapper;

        protected DAOBase(IMapperResolver mapper)
        {
            this.mapper = mapper ?? throw new System.ArgumentNullException(nameof(mapper));
        }

        protected List<T> Select<T>(string sql, IDictionary<string, object> parameters)
        {
            // Each DataRow is mapped on its own with Map<T>; a query with no rows gives an empty
            // list.
            return Utils.GetDbLink().ExecuteQuery(sql, parameters).Rows.Cast<DataRow>().Select(row => mapper.Map<T>(row)).ToList();
        }

        protected bool Execute(string sql, IDictionary<string, object> parameters)
        {
            return Utils.GetDbLink().ExecuteNonQuery(sql, parameters) > 0;
        }
    }
}
