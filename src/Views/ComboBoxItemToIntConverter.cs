using System;
using System.Windows.Data;
using System.Windows.Controls;

namespace PseudorandomForRhino.Views
{
    public class ComboBoxItemToIntConverter : IValueConverter
    {
        // Convert int (SeedVariations) to ComboBoxItem (CountComboBox.SelectedItem)
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The new item is never one of the combo box items, so it would not match a selection;
            // the XAML binding is one-way to source, so this path is unused there.
            if (value is int intValue)
            {
                // Create a new ComboBoxItem based on the int value
                return new ComboBoxItem { Content = intValue.ToString() };
            }
            return null; // Return null if the value isn't valid
        }

        // Convert ComboBoxItem back to int (when user selects a ComboBoxItem)
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Reads the digits from the item content, so "3" becomes 3.
            if (value is ComboBoxItem comboBoxItem && int.TryParse(comboBoxItem.Content.ToString(), out int result))
            {
                return result; // Return the integer value from the ComboBoxItem's content
            }
            // DoNothing leaves the source unchanged instead of writing null.
            return System.Windows.Data.Binding.DoNothing; // Don't update the binding if the conversion fails
        }
    }
}
