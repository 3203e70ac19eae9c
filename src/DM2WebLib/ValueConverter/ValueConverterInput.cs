using System;

namespace DM2WebLib.ValueConverter
{
    /// <summary>
    /// Converter of an exported value: convert(converterInput, value).
    /// </summary>
    public class ValueConverterInput
    {
        public Func<object, string, object> convert;
        public object converterInput;
    }
}
