/*
 * Keys holds the loaded row's primary-key pairs and stays empty for new rows.
 */
namespace Milario.ORMaperBuilder.ORMaperWebServiceBase
{
	public class TableRow
	{
		public string Keys = string.Empty;

		public TableRow()
		{
		}
	}
}
