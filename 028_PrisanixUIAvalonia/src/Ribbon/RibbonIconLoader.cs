using System;
using System.Collections.Generic;
using Avalonia.Media.Imaging;
using Prisanix;
using Prisanix.Users;

namespace Prisanix.UI.Avalonia.Ribbon;

/// <summary>
/// Загрузка картинок ленты из ресурса, указанного в <see cref="InterfaceMenuItem.Image"/>.
/// Используем менеджер ресурсов приложения (<seealso cref="KApp.Context"/>).
/// Кэшируем Bitmap по имени ресурса.
/// </summary>
public static class RibbonIconLoader
{
    /// <summary>
    /// Keys ignore case, so names that differ only in case share one Bitmap, kept until ClearCache.
    /// </summary>
    private static readonly Dictionary<string, Bitmap> Cache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Возвращает Bitmap из ресурса для пункта меню или null, если ресурса нет
    /// (тогда вызывающий должен использовать Material-fallback).
    /// </summary>
    public static Bitmap? LoadResourceImage(InterfaceMenuItem? item)
    {
        if (item == null || string.IsNullOrEmpty(item.Image))
            return null;

        return LoadResourceImage(item.Image);
    }

    public static Bitmap? LoadResourceImage(string? resourceName)
    {
        if (string.IsNullOrEmpty(resourceName))
            return null;

        lock (Cache)
        {
            if (Cache.TryGetValue(resourceName, out var cached))
                return cached;
        }

        try
        {
            var rm = KApp.Context?.Resources;
            // With no resource manager the result is not cached, so a later call tries again.
            if (rm == null)
                return null;

            using var stream = rm.GetResourceAsStream(resourceName);
            // Missing or empty resources are not cached either; each call looks them up again.
            if (stream == null || stream.Length == 0)
                return null;

            stream.Position = 0;
            var bmp = new Bitmap(stream);

            // Decoding runs outside the lock, so concurrent misses for one name may each load it;
            // the last write stays cached.
            lock (Cache)
            {
                Cache[resourceName] = bmp;
            }
            return bmp;
        }
        catch
        {
            // Any load or decode failure yields null, so the caller falls back to a Material icon.
            return null;
        }
    }

    /// <summary>Material-иконка по типу ресурса (как в RibbonIconMapper).</summary>
    public static Material.Icons.MaterialIconKind FallbackKind(InterfaceMenuItem? item)
    {
        if (item == null)
            return Material.Icons.MaterialIconKind.Rectangle;
        return RibbonIconMapper.ForMenuItem(item.Link, item.Object, item.Image);
    }

    /// <summary>Очищает кэш (редко требуется — кэш живёт всё приложение).</summary>
    public static void ClearCache()
    {
        lock (Cache)
        {
            // Bitmaps already handed out are disposed too, including ones still shown by buttons.
            foreach (var b in Cache.Values)
                b.Dispose();
            Cache.Clear();
        }
    }
}
