using System.Globalization;

namespace EvleTec
{
    /// <summary>
    /// Standard CoordEx 3 constants.
    /// </summary>
    public class Constants
    {
        /// <summary>
        /// Default CoordEx settings file name.
        /// </summary>
        public const string CoordExDefaultSettingsFileName = "CoordExDefaultSettings";
        /// <summary>
        /// CoordEx text style name.
        /// </summary>
        public const string CoordExTextStyleName = "CoordEx_TimesNewRoman";
        /// <summary>
        /// Integer number style.
        /// </summary>
        public const NumberStyles CoordExIntegerNumberStyle = NumberStyles.None;
        /// <summary>
        /// Real number style.
        /// </summary>
        public const NumberStyles RealNumberStyle = NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint;
    }
}
