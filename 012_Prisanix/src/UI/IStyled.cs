namespace Prisanix.UI
{
	/// <summary>
	/// Контролы которые поддерживают стили отображения должны реализовать этот интерфейс
	/// </summary>
	public interface IStyled
	{
		/// <summary>
		/// Стиль отображения
		/// </summary>
		string Style { get; set; }
	}
}
