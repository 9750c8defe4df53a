/*
 * Lets the user pick one spreadsheet file through the owner window's storage provider, reads it
 * fully into memory and hands the bytes to Utils.ParseExcelData to get a DataTable; it also turns
 * pasted clipboard text into positive integer codes. Every failure in the picker flow ends in
 * null, with an error dialog shown when an owner exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Prisanix.Core;
using Prisanix.UI.Abstractions;
using Prisanix.UI.Avalonia;
using Prisanix.UI.Avalonia.Dialogs;
using Prisanix.UI.Avalonia.Localization;

namespace Prisanix.UI.Avalonia.Helpers
{
    public static class AvaloniaExcelHelper
    {
        public static async Task<System.Data.DataTable?> SelectAndReadExcelAsync(Window? owner)
        {
            // Without an owner window there is no storage provider, so null is returned before any
            // picker opens.
            var storage = owner?.StorageProvider;
            if (storage == null)
                return null;

            var result = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                AllowMultiple = false,
                Title = L.Get("#Dictionary/Selector/AddFromExcel"),
                FileTypeFilter = new[]
                {
                    new FilePickerFileType("Excel") { Patterns = new[] { "*.xlsx", "*.xls" } },
                    FilePickerFileTypes.All
                }
            }).ConfigureAwait(true);
            // A cancelled picker returns no files, which also ends in null.
            if (result == null || result.Count == 0)
                return null;

            try
            {
                // ConfigureAwait(true) keeps continuations on the UI context, which the error
                // dialogs in the catch blocks need.
                using var stream = await result[0].OpenReadAsync().ConfigureAwait(true);
                using var ms = new System.IO.MemoryStream();
                await stream.CopyToAsync(ms).ConfigureAwait(true);
                return Utils.ParseExcelData(ms.ToArray());
            }
            catch (System.IO.IOException)
            {
                if (owner != null)
                    await new AvaloniaDialogService(owner).ShowErrorAsync(L.Get("#Utils/ExcelOpenFileError")).ConfigureAwait(true);
                return null;
            }
            catch (Exception ex)
            {
                if (owner != null)
                    await new AvaloniaDialogService(owner).ShowErrorAsync(ex.Message).ConfigureAwait(true);
                return null;
            }
        }

        public static int[] ParseClipboardCodes(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return Array.Empty<int>();
            return text
                .Split(new[] { "\r\n", "\n", "\r", ";", ",", ".", "\t", " " }, StringSplitOptions.RemoveEmptyEntries)
                .Select(TryParseDigit)
                .Where(code => code > 0)
                .ToArray();
        }

        private static int TryParseDigit(string? str)
        {
            if (string.IsNullOrEmpty(str))
                return 0;
            // Non-digit characters are removed before parsing, so "a12-3" becomes 123. A string
            // with no digits, or with a number too large for int, yields 0.
            var digits = new string(str.Where(char.IsDigit).ToArray());
            return int.TryParse(digits, out var n) ? n : 0;
        }
    }
}
