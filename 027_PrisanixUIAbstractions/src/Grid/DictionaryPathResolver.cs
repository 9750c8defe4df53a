/*
 * Resolves a dotted field path by reading the first segment's row value through getData and using
 * it as an integer key into a dictionary from the repository. From there it steps through nested
 * dictionary fields. ResolveValue returns the final field value, or the last dictionary's Code.
 * ResolveDisplayString returns a string, or the last dictionary's Name, and passes back through
 * its ref argument the dictionary name it inferred so callers can keep it.
 */
using System;
using Prisanix.Database;
using Prisanix.Metadata.Fields;
using Prisanix.Objects;

namespace Prisanix.UI.Abstractions.Grid
{
	/// <summary>
	/// Walks a dotted field path through a chain of dictionary objects.
	/// </summary>
	public static class DictionaryPathResolver
	{
		public static object? ResolveValue(
			string? fieldName,
			string? baseDictionaryName,
			Func<string, object?> getData,
			Func<string, string?>? tryGetObjectName)
		{
			// Empty segments are dropped, so "A..B" gives two parts and a null or empty name gives
			// none. A single-segment name goes to getData unchanged.
			string[] parts = (fieldName ?? string.Empty).Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
			switch (parts.Length)
			{
				case 0:
					return null;
				case 1:
					return getData(fieldName ?? string.Empty);
			}

			// A given base dictionary name wins. Only without one is the first segment's object
			// name looked up, and with neither no repository lookup happens.
			string? dictionaryName = baseDictionaryName;
			if (string.IsNullOrEmpty(dictionaryName))
				dictionaryName = tryGetObjectName?.Invoke(parts[0]);
			if (string.IsNullOrEmpty(dictionaryName))
				return null;

			DictionaryObject? current = null;
			for (int i = 0; i < parts.Length; i++)
			{
				if (i == 0)
				{
					// The first segment's row value becomes the item key; for example, a row value
					// of "15" for parts[0] loads item 15 of the resolved dictionary.
					current = KApp.Context.Repository.GetDictionaryItem(dictionaryName!, DataConverter.ToInt32(getData(parts[i])));
				}
				else if (current != null && current[parts[i]].Field is DictionaryField)
				{
					current = (DictionaryObject)current[parts[i]];
				}
				else if (current != null)
				{
					// A non-dictionary field ends the walk at once, even if more segments follow,
					// so for "A.Price.X" the Price value is returned and X is ignored.
					return current[parts[i]].GetValue();
				}

				if (current == null)
					return null;
			}

			// Reached only when every segment after the first named a dictionary field, so the
			// last dictionary's Code stands for the value.
			return current?.Code;
		}

		public static string? ResolveDisplayString(
			string? fieldName,
			ref string? baseDictionaryName,
			object? data,
			Func<string, object?> getData,
			Func<string, string?>? tryGetObjectName)
		{
			string[] parts = (fieldName ?? string.Empty).Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
			// For a plain field the data already fetched is shown through ToString, with null
			// shown as empty.
			if (parts.Length <= 1)
				return data?.ToString() ?? string.Empty;

			// The inferred name is written back through the ref parameter even when the walk later
			// yields null.
			if (string.IsNullOrEmpty(baseDictionaryName))
				baseDictionaryName = tryGetObjectName?.Invoke(parts[0]);

			DictionaryObject? current = null;
			for (int i = 0; i < parts.Length; i++)
			{
				if (i == 0)
				{
					current = KApp.Context.Repository.GetDictionaryItem(baseDictionaryName!, DataConverter.ToInt32(getData(parts[i])));
				}
				else if (current?[parts[i]].Field is DictionaryField)
				{
					current = (DictionaryObject)current[parts[i]];
				}
				else if (current != null)
				{
					return (string)current[parts[i]];
				}

				if (current == null)
					return null;
			}

			// Name plays the part here that Code plays in ResolveValue.
			return current == null ? string.Empty : current.Name;
		}
	}
}
