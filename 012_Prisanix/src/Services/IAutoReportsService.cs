namespace Prisanix.Services
{
	/// <summary>
	/// Сервис для формирования отчетов по расписанию
	/// </summary>
	public interface IAutoReportsService
	{
		/// <summary>
		/// Проверить расписание при закрытии дня
		/// </summary>
		void CheckScheduleOnClosing();

		/// <summary>
		/// Checks the schedule and builds the reports that are due.
		/// </summary>
		void CheckSchedule();

		/// <summary>
		/// Формирует отчет по расписанию с указанным идентификатором
		/// </summary>
		/// <param name="id"></param>
		void RunReport(string id);
	}
}
