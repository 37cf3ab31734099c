using Milario.ORMaperBuilder.ORMaperWebServiceBase;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Milario.ORMaperBuilder.Tests
{
    /// <summary>
    /// The stand-in database that stubs/sqlserver.sh makes; SQL goes through the runtime library and
    /// the OleDb stand-in, in SQL Server's syntax.
    /// </summary>
    internal static class TestDb
    {
        public const string ConnString = "Provider=SQLOLEDB.1;Initial Catalog=ORMaper;Data Source=localhost;User ID=orm;Password=orm";

        public static void Sql(params string[] ASql)
        {
            Configuration.SetDbConnString(ConnString);
            foreach (string sql in ASql)
            {
                DbOperator.Update(sql);
            }
        }

        public static DbProvider Provider()
        {
            DbProvider.Instance.ConnString = ConnString;
            return DbProvider.Instance;
        }
    }
}
