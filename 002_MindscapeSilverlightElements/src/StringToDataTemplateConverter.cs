using System;
using System.Windows.Data;
using System.Windows;
using System.Collections.ObjectModel;
using System.Windows.Markup;

namespace Mindscape.SilverlightElements
{
    /// <summary>
    /// Converts a string to a DataTemplate based upon an associated map of string / DataTemplate
    /// pairs. Used in the CalendarAt* Views to do the right thing depending upon the selected
    /// CalendarAt mode setting.
    ///
    /// This class can be xaml instanciated and provides a single property: StringTemplateMap which
    /// is the list of StringTemplate objects to match against when performing the string conversion.
    /// </summary>
    [ContentProperty("StringTemplateMap")]
    public class StringToDataTemplateConverter : IValueConverter
    {
        private ObservableCollection<StringTemplate> _stringTemplateMap = new ObservableCollection<StringTemplate>();
        public ObservableCollection<StringTemplate> StringTemplateMap
        {
            get
            {
                return this._stringTemplateMap;
            }
        }


        #region Implementation of IValueConverter

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            //
            // We accept either just strings, or enums etc converted to strings.
            //

            var stringValueToConvert = value != null ? value.ToString() : null;

            foreach (StringTemplate stringTemplate in this._stringTemplateMap)
            {
                if (stringTemplate.String != null && stringTemplate.String.Equals(stringValueToConvert))
                    return stringTemplate.Template;
            }

            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        #endregion
    }


    #region StringTemplate

    /// <summary>
    /// Simple class representing a Pair of string / datatemplate
    /// </summary>
    public class StringTemplate
    {
        public string String { get; set; }
        public DataTemplate Template { get; set; }
    }

    #endregion
}
