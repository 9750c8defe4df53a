namespace Prisanix.UI
{
	using System;

	/// <summary>
	/// Предопределённые типы действий, которые обрабатываются контролами
	/// В метаданных контрола должны быть прописаны обработчики действий которые вызывают метод Do (кроме LoadType)
	/// </summary>
	[Serializable]
	public static class KnownControlEventTypes
	{
		/// <summary>
		/// Control event names. Handlers are matched by these exact strings.
		/// </summary>
		public const string Load = "Load";
		public const string Close = "Close";
		public const string Click = "Click";
		public const string DblClick = "DblClick";

		public const string Changed = "Changed";
		public const string FocusOut = "FocusOut";
		public const string ParamChanged = "ParamChanged";

		/// <summary>
		/// Устройство считало данные
		/// </summary>
		public const string ScanerRead = "ScanerRead";
	}
}
