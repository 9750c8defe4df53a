/*
 * Reports whether a named flag was passed on the command line, adding a leading dash and ignoring
 * case.
 */
using System;
using System.Linq;

namespace CellReport.Core
{
    public static class CommandLineHelper
    {
        public static bool HaveCommandLineArgument(string argName)
        {
            if (!argName.StartsWith("-"))
            {
                argName = "-" + argName;
            }
            return Environment.GetCommandLineArgs().Any(a => a.Equals(argName, StringComparison.OrdinalIgnoreCase));
        }
    }
}
