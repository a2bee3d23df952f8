/*
 * Provides a WPF settings dialog for the shared CoordExSettings object, which it uses as its data
 * context, and a converter between text and doubles for its number fields. Open and Save As go
 * through that object and then refresh the title with its file name. OK and Save As first call
 * updateSource to push every control's value into the settings, then save. Cancel only closes. The
 * key filters accept only digits 0 to 6 in precision fields, and digits, dots or commas in decimal
 * fields.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using System.Text.RegularExpressions;
using System.Windows.Input;
using System.Windows.Data;
using System.Globalization;

using File_Names;


namespace EvleTec
{
    /// <summary>
    /// Interaction logic for Dlg_CoordExSett.xaml
    /// </summary>
    public partial class Dlg_CoordExSett : Window
    {
        public Dlg_CoordExSett()
        {
            InitializeComponent();
            // Every binding in the dialog resolves against this one shared settings object, so the
            // dialog edits it in place.
            DataContext = DwgSubroutines.CoordExSettings;
            Title = $"CoordEx settings ({DwgSubroutines.CoordExSettings.GetFileName()})";
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// updateSource must run before Save so the file gets the values currently shown in the
        /// controls.
        /// </summary>
        private void OK_Click(object sender, RoutedEventArgs e)
        {
            updateSource();
            DwgSubroutines.CoordExSettings.Save();
            Close();
        }

        private void Open_Click(object sender, RoutedEventArgs e)
        {
            // The title is rebuilt afterwards because Open can change the file that GetFileName
            // reports.
            DwgSubroutines.CoordExSettings.Open();
            Title = $"Coordinate Extractor settings ({DwgSubroutines.CoordExSettings.GetFileName()})";
        }

        private void SaveAs_Click(object sender, RoutedEventArgs e)
        {
            // As with OK, values are pushed into the settings before SaveAs writes them.
            updateSource();
            DwgSubroutines.CoordExSettings.SaveAs();
            Title = $"Coordinate Extractor settings ({DwgSubroutines.CoordExSettings.GetFileName()})";
        }

        private static readonly Regex regexPrecision = new Regex("[0-6]"); //regex that matches allowed text
        private void PreviewTextInputPrecision(object sender, TextCompositionEventArgs e)
        {// e are the key codes/field content
            // Handled set to true drops the input: typing "3" is accepted, while "7" or "a" is
            // rejected because no character matches the 0 to 6 class.
            e.Handled = !regexPrecision.IsMatch(e.Text); // if the next key value is wrong do not acccept

        }

        private static readonly Regex regexPositiveDecimalNumber = new Regex("[0-9.,]"); //regex that matches allowed text
        private void PreviewTextInputPositiveDecimalNumber(object sender, TextCompositionEventArgs e)
        {// e are the key codes/field content
            // Both separators are allowed, so "2,5" and "2.5" can be typed. A minus sign is
            // rejected, which keeps typed numbers non-negative.
            e.Handled = !regexPositiveDecimalNumber.IsMatch(e.Text); // if the next key value is wrong do not acccept
        }

        /// <summary>
        /// Calls UpdateSource on the binding of each listed text box, check box and combo box,
        /// copying the control's current value into the bound settings property. A control left out
        /// of this list is not copied by this method.
        /// </summary>
        private void updateSource()
        {
            tbLayer.GetBindingExpression(TextBox.TextProperty).UpdateSource();

            tbBlockName.GetBindingExpression(TextBox.TextProperty).UpdateSource();
            tbIDTag.GetBindingExpression(TextBox.TextProperty).UpdateSource();
            tbIDOnAxisPrecision.GetBindingExpression(TextBox.TextProperty).UpdateSource();
            tbCodeTag.GetBindingExpression(TextBox.TextProperty).UpdateSource();
            tbCodeVisible.GetBindingExpression(CheckBox.IsCheckedProperty).UpdateSource();
            tbStationOnAxisTag.GetBindingExpression(TextBox.TextProperty).UpdateSource();
            tbStationOnAxisVisible.GetBindingExpression(CheckBox.IsCheckedProperty).UpdateSource();
            cbStationingStyle.GetBindingExpression(ComboBox.TextProperty).UpdateSource();
            tbStationOnAxisMultiplier.GetBindingExpression(TextBox.TextProperty).UpdateSource();
            tbStationOnAxisPrecision.GetBindingExpression(TextBox.TextProperty).UpdateSource();
            tbBlockRefScale.GetBindingExpression(TextBox.TextProperty).UpdateSource();

            tbTableScale.GetBindingExpression(TextBox.TextProperty).UpdateSource();
            tbTableStyleName.GetBindingExpression(TextBox.TextProperty).UpdateSource();
            tbTableTextHeight.GetBindingExpression(TextBox.TextProperty).UpdateSource();
            tbTableColumnsOrderHeight.GetBindingExpression(TextBox.TextProperty).UpdateSource();

            tbTableTitle.GetBindingExpression(TextBox.TextProperty).UpdateSource();
            tbTableHeader.GetBindingExpression(TextBox.TextProperty).UpdateSource();
            tbTableHeaderID.GetBindingExpression(TextBox.TextProperty).UpdateSource();
            tbTableHeaderX.GetBindingExpression(TextBox.TextProperty).UpdateSource();
            tbTableHeaderY.GetBindingExpression(TextBox.TextProperty).UpdateSource();
            tbTableHeaderZ.GetBindingExpression(TextBox.TextProperty).UpdateSource();
            tbTableHeaderS.GetBindingExpression(TextBox.TextProperty).UpdateSource();
            tbTableHeaderC.GetBindingExpression(TextBox.TextProperty).UpdateSource();
            tbTableDecimalSymbol.GetBindingExpression(TextBox.TextProperty).UpdateSource();

            tbGSI16swapXY.GetBindingExpression(CheckBox.IsCheckedProperty).UpdateSource();

            tbTextFileDelimiter.GetBindingExpression(TextBox.TextProperty).UpdateSource();
            tbTextFileColumnsOrder.GetBindingExpression(TextBox.TextProperty).UpdateSource();
            tbTextFileDecimalSymbol.GetBindingExpression(TextBox.TextProperty).UpdateSource();
        }
    }
    /// <summary>
    /// Converts between the settings' numeric values and the text shown in the boxes.
    /// </summary>
    public class StringToDoubleConverter : IValueConverter

    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Shows any comma as a dot, so a value whose text is "2,5" is displayed as "2.5".
            return value.ToString().Replace(@",", ".");
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null value, or text that ToMyDouble reports as not converted, gives 1. So "abc" is
            // stored as 1, and "2,5" is stored as whatever ToMyDouble returns.
            if (value != null)
            {
                double returnVal = value.ToString().ToMyDouble(out bool convOK);
                if (convOK)
                {
                    return returnVal;
                }
                return 1;
            }
            return 1;
        }
    }
}
