/*
 * Report output built by adding or joining named sections, each optionally with an object, and by
 * setting named parameters.
 */
namespace Prisanix.Reports
{
	/// <summary>
	/// Вывод данных в отчет
	/// </summary>
	public interface IReportOutput
	{
		void AddSection(string name);
		void AddSection(string name, object sectionObject);
		void JoinSection(string name);
		void JoinSection(string name, object sectionObject);
		void SetParameter(string name, object value);
		void SetSectionObject(object sectionObject);
	}
}
