/*
 * Named report parameters: Have checks presence and Get returns the value.
 */
namespace Prisanix.Reports
{
	public interface IReportParamSource
	{
		bool Have(string name);
		object Get(string name);
	}
}
