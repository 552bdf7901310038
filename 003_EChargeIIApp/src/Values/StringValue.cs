using System.Globalization;

namespace EChargeIIApp.Values
{
    /// <summary>
    /// A text value; a non-string input is taken as its invariant text.
    /// </summary>
    public class StringValue : ValueBase<string>
    {
        public StringValue(string value, ValueSettings settings)
            : base(value != null, value, settings)
        {
        }

        protected override string Convert(object newVal)
        {
            return newVal as string ?? System.Convert.ToString(newVal, CultureInfo.InvariantCulture);
        }
    }
}
