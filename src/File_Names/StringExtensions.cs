using System.Globalization;
using EvleTec;

namespace File_Names
{
    /// <summary>
    /// Reading numbers typed by the user.
    /// </summary>
    public static class StringExtensions
    {
        /// <summary>
        /// Reads a number written with ',' or '.' as decimal symbol, whatever the machine's
        /// culture. convOK is false where the text can't be read.
        /// </summary>
        public static double ToMyDouble(this string value, out bool convOK)
        {
            convOK = double.TryParse(value.Replace(',', '.'), Constants.RealNumberStyle, CultureInfo.InvariantCulture, out double result);
            return result;
        }
    }
}
