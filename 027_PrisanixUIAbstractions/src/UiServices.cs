/*
 * Holds the single process-wide IUiServices registration. Reading Current before anything is
 * assigned throws, so callers can test IsRegistered first. Register rejects null, but the Current
 * setter accepts it and puts the class back in the unregistered state.
 */
using System;

namespace Prisanix.UI.Abstractions
{
	public static class UiServices
	{
		private static IUiServices? _current;

		public static IUiServices Current
		{
			get => _current ?? throw new InvalidOperationException("UI services are not initialized. Call UiServices.Register before use.");
			set => _current = value;
		}

		public static bool IsRegistered => _current != null;

		public static void Register(IUiServices services)
			=> _current = services ?? throw new ArgumentNullException(nameof(services));
	}
}
