/*
 * Services available to report code: building query criteria and rest queries for a register,
 * running queries, and creating output from a template. It also resolves dictionary names for a
 * set of codes, looks up local strings and writes console messages.
 */
namespace Prisanix.Reports
{
	using System.Collections.Generic;
	using Prisanix.Query;

	public interface IReportHost
	{
		KAppContext AppContext { get; }

		QueryCriteria CreateQueryCriteria(string objectName);

		RestQueryTemplate CreateRestQuery(string registerName);
		
		TwoDatesRestQueryTemplate CreateTwoDatesRestQuery(string registerName);

		QueryResult ExecuteQuery(QueryCriteria criteria);

		IReportOutput CreateReport(string template);

		string GetDictNames(string dictionary, IEnumerable<int> codes);
		string GetLocalString(string key);

		void WriteToConsole(string message);
	}
}
