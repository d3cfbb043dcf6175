// Stand-in for the product's script-translation framework class: it does no BCP handling.
// RetrieveBCP hands back the batch it is given, unchanged, and returns true.
namespace UFSoft.U8.Framework
{
	public interface ITransSqlScript
	{
		bool RetrieveBCP(string scriptPath, ref string sql, out string bcpSql, out string errorMessage);
	}

	public class TransSqlScript : ITransSqlScript
	{
		public bool RetrieveBCP(string scriptPath, ref string sql, out string bcpSql, out string errorMessage)
		{
			bcpSql = sql;
			errorMessage = "";
			return true;
		}
	}
}
