/*
 * Resolves ids that start with '#' to localized text. A static constructor fills the shared
 * DefaultCultures from each Localization folder found beside the executing assembly, the base
 * directory and the entry assembly. Each manager copies those cultures, merges the application's
 * resource packs in, and picks a culture for the current UI culture. Lookups strip the '#', match
 * cultures by language and let the last string with an id win. They fall back to the default
 * culture, then to the id itself. SyncRoot serialises loading and lookups.
 */
using Prisanix.Core;
using Prisanix.Users;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Prisanix.Localization
{
	public class LocalizationManager
	{
		private static readonly object SyncRoot = new Object();

		/// <summary>
		/// Имена уже загруженных файлов локализации. Файл с тем же именем повторно
		/// не загружается, чтобы <c>DefaultCultures</c> не разрастался дубликатами.
		/// </summary>
		private static readonly HashSet<string> LoadedPackFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

		static LocalizationManager()
		{
			foreach (string dir in DiscoverDefaultPackDirectories())
				LoadDefaultPacksFrom(dir);
		}

		/// <summary>
		/// Загружает default'ные .localization пакеты из папки <paramref name="directory"/> и
		/// вливает их строки в <see cref="DefaultCultures"/>. Дубликаты (одинаковые имена
		/// файлов) пропускаются.
		/// </summary>
		public static void LoadDefaultPacksFrom(string directory)
		{
			if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
				return;

			lock (SyncRoot)
			{
				foreach (string file in Directory.GetFiles(directory, "*.localization"))
				{
					// A file that throws is skipped. Its name is already recorded, so it is not
					// loaded again, and cultures merged before the failure stay.
					try
					{
						LoadPackFile(file);
					}
					catch
					{
					}
				}
				// Invalidated after each batch, as after each constructor, since both can change
				// shared cultures.
				NumberToWordsCatalog.Invalidate();
			}
		}

		/// <summary>
		/// Возвращает существующие директории <c>&lt;root&gt;/Localization</c>, где root — это
		/// каталоги исполняемой сборки, AppContext.BaseDirectory и EntryAssembly.
		/// </summary>
		private static IEnumerable<string> DiscoverDefaultPackDirectories()
		{
			var dirs = new List<string>();

			TryAddDirectory(dirs, GetDirectoryOf(Assembly.GetExecutingAssembly()));
			try { TryAddDirectory(dirs, AppContext.BaseDirectory); } catch { }
			TryAddDirectory(dirs, GetDirectoryOf(Assembly.GetEntryAssembly()));

			return dirs;
		}

		private static string? GetDirectoryOf(Assembly? assembly)
		{
			try
			{
				string? location = assembly?.Location;
				if (string.IsNullOrEmpty(location))
					return null;
				return Path.GetDirectoryName(location);
			}
			catch
			{
				return null;
			}
		}

		private static void TryAddDirectory(List<string> dirs, string? root)
		{
			if (string.IsNullOrEmpty(root))
				return;
			string localizationPath = Path.Combine(root, "Localization");
			if (!Directory.Exists(localizationPath))
				return;
			if (dirs.Exists(d => string.Equals(d, localizationPath, StringComparison.OrdinalIgnoreCase)))
				return;
			dirs.Add(localizationPath);
		}

		private static void LoadPackFile(string file)
		{
			string fileName = Path.GetFileName(file);
			// Only the file name is checked, ignoring case, so a ru.localization in a second
			// folder is skipped even if its content differs.
			if (string.IsNullOrEmpty(fileName) || !LoadedPackFiles.Add(fileName))
				return;

			foreach (LocalizationCulture localization in ParametrizedObject.Load<LocalizationCulture>(file) ?? Array.Empty<LocalizationCulture>())
			{
				if (localization == null)
					continue;
				var existing = DefaultCultures.FirstOrDefault(c => string.Equals(c.Culture, localization.Culture, StringComparison.OrdinalIgnoreCase));
				if (existing == null)
					DefaultCultures.Add(localization);
				else
				{
					// Only children merge, so the first loaded culture keeps its own Name and
					// IsDefault. Later strings follow earlier ones, so lookups prefer them.
					foreach (var child in localization.ChildObjects)
						existing.ChildObjects.Add(child);
				}
			}
		}

		public static readonly List<LocalizationCulture> DefaultCultures = new List<LocalizationCulture>();

		/// <summary>
		/// Matches if the names are equal ignoring case, or share the first '-' segment: 'ru-RU'
		/// and 'ru' match, as do 'en-US' and 'en-GB'. A null on either side never matches.
		/// </summary>
		private static bool AreSameCultures(string? culture1, string? culture2)
		{
			if (culture1?.Equals(culture2, StringComparison.OrdinalIgnoreCase) == true)
				return true;

			string[]? c1 = culture1?.Split(new[] { '-' }, StringSplitOptions.RemoveEmptyEntries);
			string[]? c2 = culture2?.Split(new[] { '-' }, StringSplitOptions.RemoveEmptyEntries);
			if (c1?.Length > 0 && c2?.Length > 0 && c1[0].Equals(c2[0], StringComparison.OrdinalIgnoreCase))
				return true;

			return false;
		}

		public LocalizationManager(KAppContext appContext)
		{
			_appContext = appContext;
			lock (SyncRoot)
			{
				// These are references, not copies, so strings later merged into a default culture
				// by any manager show up here too.
				_cultures.AddRange(DefaultCultures);
				foreach (var localization in ParametrizedObject.LoadFromResources<LocalizationCulture>(_appContext, "*.localization"))
				{
					// This match is exact and case-sensitive, so a resource 'ru-ru' beside a
					// default 'ru-RU' becomes a separate culture.
					var defaultCulture = DefaultCultures.FirstOrDefault(c => c.Culture == localization.Culture);
					if (defaultCulture == null)
						_cultures.Add(localization);
					else
					{
						// Resource strings are added to the shared default culture, so they are
						// seen by every manager and persist after this one; a string the culture
						// already holds is not added again by a later manager.
						var held = new HashSet<string>(defaultCulture.ChildObjects.Select(c => ParametrizedObject.WriteTree(c)));
						foreach (var child in localization.ChildObjects)
							if (held.Add(ParametrizedObject.WriteTree(child)))
								defaultCulture.ChildObjects.Add(child);
					}
				}

				// Scores 2 for an exact name and 1 for the same language; the filter drops the
				// rest and the stable sort puts the best last. For UI 'ru-RU' with ru, ru-RU and
				// en, this picks ru-RU. With no match it takes the last IsDefault culture, else
				// null.
				DefaultCulture = _cultures.OrderBy(c => c.Culture.Equals(CultureInfo.CurrentUICulture.Name, StringComparison.OrdinalIgnoreCase) ? 2 : AreSameCultures(c.Culture, CultureInfo.CurrentUICulture.Name) ? 1 : 0)
										  .Where(c => AreSameCultures(c.Culture, CultureInfo.CurrentUICulture.Name)).LastOrDefault()
					   ?? _cultures.LastOrDefault(c => c.IsDefault);
			}

			NumberToWordsCatalog.Invalidate();
		}

		public LocalizationManager Clone(KAppContext context)
		{
			// Shallow copy: the clone shares the culture list and DefaultCulture. Only the context
			// differs, and that context supplies the current user.
			LocalizationManager clone = (LocalizationManager)MemberwiseClone();
			clone._appContext = context;
			return clone;
		}

		private KAppContext _appContext;
		public LocalizationCulture DefaultCulture { get; }
		public LocalizationCulture[] AvailableCultures
		{
			get
			{
				return _cultures.ToArray();
			}
		}
		private readonly List<LocalizationCulture> _cultures = new List<LocalizationCulture>();

		public static string GetDefaultLocalString(string id)
		{
			if (id?.StartsWith("#") != true)
				return id;

			// Uses CurrentCulture, not the UI culture, and only the shared defaults, so
			// resource-only cultures are never searched.
			return GetLocalStringInternal(CultureInfo.CurrentCulture.Name, id, DefaultCultures);
		}

		private static string GetLocalStringInternal(string cultureName, string id, List<LocalizationCulture> cultures)
		{
			string findId = id.Substring(1);

			lock (SyncRoot)
			{
				// Takes the first culture of the language, not the best one: for 'ru-RU' over the
				// cultures ru and ru-RU, ru answers.
				LocalizationCulture culture = cultures.FirstOrDefault(c => AreSameCultures(c.Culture, cultureName));
				LocalizationString localized = culture?.Strings?.LastOrDefault(s => s.Id.Equals(findId, StringComparison.OrdinalIgnoreCase));
				if (culture == null || localized == null)
				{
					var defaultCulture = cultures.LastOrDefault(c => c.IsDefault);
					localized = defaultCulture?.Strings?.LastOrDefault(s => s.Id.Equals(findId, StringComparison.OrdinalIgnoreCase));
					// A miss goes to the last IsDefault culture, not to another culture of the
					// same language; failing that, the '#'-prefixed id comes back. A string found
					// in the matched culture with a null Value yields null instead. Literal
					// backslash-n pairs become newlines.
					return localized?.Value?.Replace("\\n", "\n") ?? id;
				}
				return localized.Value?.Replace("\\n", "\n");
			}
		}

		public string GetLocalString(string id, bool usePrintCulture = false)
		{
			if (id?.StartsWith("#") != true)
				return id;

			return GetLocalString(_appContext.Users.CurrentUser, id, usePrintCulture);
		}

		public string GetLocalString(User user, string id, bool usePrintCulture = false)
		{
			if (id?.StartsWith("#") != true)
				return id;

			// A null user or culture name matches no culture, so the lookup goes straight to the
			// default culture.
			string cultureName = usePrintCulture ? user?.PrintCulture : user?.UICulture;
			return GetLocalStringInternal(cultureName, id, _cultures);
		}
	}
}
