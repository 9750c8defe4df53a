/*
 * Reads a weight by running an external executable set in the device config and parsing a result
 * file it writes beside itself. The constructor stores the executable path and an argument
 * template. GetWeight fills the template with the message and price, starts the process, waits up
 * to three seconds, then reads result.txt from the executable's folder. The fourth line of that
 * file holds the weight, and the second line holds an error text used when the fourth is empty.
 */
using Prisanix.Core;
using Prisanix.Devices;
using Prisanix.Devices.Scales;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace BTA60
{
    [DeviceDriver(Name = "Весы ВТА-60", Identifier = "BTA60Scale", Type = DeviceType.Scale, ConfigFormName = "BTA60ScaleForm")]
    public class BTA60ScaleDriver : ScaleDevice
    {
        private string _exePath;
        private string _params;

        public BTA60ScaleDriver(DeviceConfig deviceConfig)
        {
            _exePath = deviceConfig.GetParam<string>("ExePath");
            _params = deviceConfig.GetParam<string>("Params");
        }

        public override decimal GetWeight(string message, decimal price)
        {
            if (!string.IsNullOrEmpty(_exePath) && File.Exists(_exePath))
            {
                string tempFile = Path.Combine(Path.GetDirectoryName(_exePath), @"result.txt");

                // Deleting a leftover result first keeps a file from an earlier run from being
                // read as this run's answer.
                if (File.Exists(tempFile)) File.Delete(tempFile);

                ProcessStartInfo start = new ProcessStartInfo();
                start.FileName = _exePath;
                // The $message and $price placeholders are replaced in the template. Price uses
                // the invariant culture, so 12.5 is passed as "12.5" whatever the system locale.
                start.Arguments = _params.Replace("$message", EscapeArgument(message)).Replace("$price", price.ToString(CultureInfo.InvariantCulture));
                start.RedirectStandardOutput = true;
                start.RedirectStandardError = true;
                start.UseShellExecute = false;
                start.CreateNoWindow = true;
                start.WindowStyle = ProcessWindowStyle.Hidden;
                start.WorkingDirectory = Path.GetDirectoryName(_exePath);

                Process p = new Process();
                p.StartInfo = start;
                p.EnableRaisingEvents = true;
                try
                {
                    p.Start();
                    p.WaitForExit(3000);
                }
                catch (Exception)
                {
                    throw;
                }

                if (p.ExitCode != 0)
                {
                    throw new ApplicationException("Драйвер вернул не нулевой код возврата.");
                }

                if (File.Exists(tempFile))
                {
                    string[] resLines = File.ReadAllLines(tempFile);
                    if (resLines.Length < 4)
                        throw new ApplicationException("Не найдена строка с весом.");
                    // An empty weight line with a non-empty second line turns that second line
                    // into the exception message.
                    if (string.IsNullOrEmpty(resLines[3]) && !string.IsNullOrEmpty(resLines[1]))
                        throw new ApplicationException(resLines[1]);

                    string resline = resLines[3];
                    // Any number style is accepted, with "." as the decimal separator, so " 1.250
                    // " trims to 1.250. If parsing fails, execution falls through and zero is
                    // returned.
                    if (decimal.TryParse(resline.Trim(), NumberStyles.Any, new NumberFormatInfo() { NumberDecimalSeparator = "." }, out var weight))
                    {
                        return weight;
                    };
                }
                else
                {
                    throw new ApplicationException("Не удалось найти файл результата.");
                }
            }
            else
            {
                throw new ApplicationException("Не удалось найти драйвер.");
            }
            return decimal.Zero;
        }

        private static string EscapeArgument(string value)
        {
            if (string.IsNullOrEmpty(value)) return value;
            // Each double quote gets a backslash, and any backslashes right before it are doubled.
            // For example, a\"b becomes a\\\"b, so the standard command-line parser reads it back
            // as a literal quote.
            return Regex.Replace(value, @"(\\*)""", @"$1$1\""");
        }

        protected override void Disposing()
        { }
    }
}
