namespace Prisanix.Services
{
	/// <summary>
	/// Проверить расписание и предпринять все необходимые действия.
	/// </summary>
	public interface IDistributableDatabaseService
	{
		/// <summary>
		/// Checks the schedule and runs the exchange when it is due.
		/// </summary>
		void CheckSchedule();
		void DoExchange();
	}
}
