using System;
using Avalonia;
using Avalonia.Styling;
using Prisanix.UI.Avalonia.Localization;
using Material.Icons;

namespace Prisanix.UI.Avalonia.Themes
{
    /// <summary>
    /// Gestiona el modo de tema (Automático / Claro / Oscuro) de la aplicación.
    /// En Avalonia el tema se aplica vía <see cref="Application.RequestedThemeVariant"/>.
    /// </summary>
    public static class ThemeService
    {
        private static AppThemeMode _mode = AppThemeMode.System;

        /// <summary>Modo de tema actual.</summary>
        public static AppThemeMode Mode
        {
            get => _mode;
            set
            {
                // Setting the same mode again returns here, so nothing is reapplied and
                // ModeChanged is not raised.
                if (_mode == value) return;
                _mode = value;
                // The variant is requested before ModeChanged fires, so handlers see the new mode
                // already applied. The sender is null because the class is static.
                Apply();
                ModeChanged?.Invoke(null, EventArgs.Empty);
            }
        }

        /// <summary>Se dispara cuando cambia el modo de tema.</summary>
        public static event EventHandler? ModeChanged;

        /// <summary>
        /// Aplica el modo guardado llamando a <see cref="Apply"/>.
        /// </summary>
        public static void Initialize() => Apply();

        /// <summary>Cicla el modo: Automático → Claro → Oscuro → Automático.</summary>
        public static void Cycle()
        {
            // Dark and any value outside the enum's named members both go back to System.
            Mode = Mode switch
            {
                AppThemeMode.System => AppThemeMode.Light,
                AppThemeMode.Light => AppThemeMode.Dark,
                _ => AppThemeMode.System,
            };
        }

        /// <summary>
        /// Aplica el modo actual a la <see cref="Application"/>.
        /// </summary>
        public static void Apply()
        {
            var app = Application.Current;
            // Without a running Application the mode is only stored; Initialize must run once the
            // app exists to apply it.
            if (app is null) return;

            app.RequestedThemeVariant = Mode switch
            {
                AppThemeMode.Light => ThemeVariant.Light,
                AppThemeMode.Dark => ThemeVariant.Dark,
                _ => ThemeVariant.Default,   // sigue al sistema
            };
        }

        /// <summary>Variante efectiva actual (tras resolver "Automático" con el sistema).</summary>
        public static ThemeVariant EffectiveVariant
        {
            get
            {
                var app = Application.Current;
                // Before an Application exists this reports Light, whatever the mode is.
                return app?.ActualThemeVariant ?? ThemeVariant.Light;
            }
        }

        /// <summary>Caption corto del modo actual (i18n).</summary>
        public static string ModeCaption => Mode switch
        {
            AppThemeMode.Light => L.Get("#Avalonia/Main/ThemeLight"),
            AppThemeMode.Dark => L.Get("#Avalonia/Main/ThemeDark"),
            _ => L.Get("#Avalonia/Main/ThemeSystem"),
        };

        /// <summary>Mensaje mostrado tras cambiar de modo.</summary>
        public static string ModeChangedMessage => Mode switch
        {
            AppThemeMode.Light => L.Get("#Avalonia/Main/ThemeChangedLight"),
            AppThemeMode.Dark => L.Get("#Avalonia/Main/ThemeChangedDark"),
            _ => L.Get("#Avalonia/Main/ThemeChangedSystem"),
        };

        /// <summary>Icono Material para el modo actual.</summary>
        public static MaterialIconKind ModeIcon => Mode switch
        {
            AppThemeMode.Light => MaterialIconKind.WeatherSunny,
            AppThemeMode.Dark => MaterialIconKind.WeatherNight,
            _ => MaterialIconKind.BrightnessAuto,
        };
    }
}
