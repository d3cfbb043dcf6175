// Stands in for the product's own upgrade components, which a config file names in its …dll
// elements: DBEnginSys creates it by this ProgId and calls UpUfdate with an open ADODB.Connection.
using System;
using System.Runtime.InteropServices;

namespace UpgradeSample
{
	[ProgId("UpgradeSample.Component")]
	public class Component
	{
		public void UpUfdate(object connection)
		{
			ADODB.Connection adoConnection = connection as ADODB.Connection;
			if (adoConnection == null || adoConnection.State != 1)
				throw new InvalidOperationException("升级组件需要已打开的数据库连接");
		}
	}
}
