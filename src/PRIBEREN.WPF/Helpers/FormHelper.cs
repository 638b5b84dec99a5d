/*
 * Reads and sets ComboBox selections by their shown text, and offers case-insensitive substring
 * matching for filters.
 */
using System.Windows.Controls;

namespace PRIBEREN.WPF.Helpers
{
    public static class FormHelper
    {
        /// <summary>
        /// A ComboBoxItem gives its Content text, any other selected item its ToString, and with
        /// nothing selected the editable Text is returned, or empty.
        /// </summary>
        public static string GetComboText(ComboBox comboBox)
        {
            if (comboBox.SelectedItem is ComboBoxItem item)
                return item.Content?.ToString() ?? string.Empty;

            return comboBox.SelectedItem?.ToString() ?? comboBox.Text ?? string.Empty;
        }

        /// <summary>
        /// Selects the first item whose text matches, ignoring case. With no match the first item
        /// is selected, and an empty list keeps its selection.
        /// </summary>
        public static void SelectComboText(ComboBox comboBox, string value)
        {
            foreach (var item in comboBox.Items)
            {
                var text = item is ComboBoxItem comboItem
                    ? comboItem.Content?.ToString() ?? string.Empty
                    : item?.ToString() ?? string.Empty;

                if (text.Equals(value, System.StringComparison.OrdinalIgnoreCase))
                {
                    comboBox.SelectedItem = item;
                    return;
                }
            }

            if (comboBox.Items.Count > 0)
                comboBox.SelectedIndex = 0;
        }

        /// <summary>
        /// A null source counts as empty, and an empty filter matches any source.
        /// </summary>
        public static bool ContainsText(string source, string filter)
            => (source ?? string.Empty).Contains(filter, System.StringComparison.OrdinalIgnoreCase);
    }
}
