/*
 * Describes one script or method-page parameter and checks a proposed string against it. The
 * scalar fields serialize as XML attributes and the two arrays as elements. Validate applies its
 * checks in a fixed order and returns the localized message of the first check that fails, or null
 * when all pass.
 */
using System;
using System.Globalization;
using System.Xml.Serialization;
using Brimerel.TriPlusII.Utilities;

namespace Brimerel.TriPlusII.DataObjects
{
    /// <summary>
    /// A parameter of an instrument script, or a value of a method page, with its current Value.
    /// A reference-type parameter names a module; Modules lists the ones the instrument has.
    /// </summary>
    public class TriPlusIIParameterDefinition : ValueObjectBase
    {
        [XmlAttribute] public string Name { get; set; } = "";
        [XmlAttribute] public string Caption { get; set; } = "";
        [XmlAttribute] public string Value { get; set; } = "";
        [XmlAttribute] public string DefaultValue { get; set; } = "";
        [XmlAttribute] public string Unit { get; set; } = "";
        /// <summary>
        /// NaN means no bound on that side; IsNumber and Validate treat a NaN limit as absent.
        /// </summary>
        [XmlAttribute] public double Minimum { get; set; } = double.NaN;
        [XmlAttribute] public double Maximum { get; set; } = double.NaN;
        [XmlAttribute] public bool IsReferenceType { get; set; }
        public string[] Choices { get; set; } = new string[0];
        public string[] Modules { get; set; } = new string[0];

        public bool IsNumber
        {
            // A parameter is numeric as soon as either limit is set. For example, Minimum 0 with
            // Maximum NaN is a number with only a lower bound; with both NaN, Validate does no
            // parsing.
            get { return !double.IsNaN(Minimum) || !double.IsNaN(Maximum); }
        }

        /// <summary>
        /// Null when the value fits this definition, else a message that names the parameter.
        /// </summary>
        public string Validate(string value)
        {
            // Messages fall back to Name when no Caption is set.
            string caption = string.IsNullOrEmpty(Caption) ? Name : Caption;
            if (string.IsNullOrEmpty(value))
            {
                return string.Format(ResourceUtility.GetString("Validate_Required"), caption);
            }
            // An empty Choices list allows any value; a non-empty one needs an exact,
            // case-sensitive match.
            if (Choices.Length > 0 && Array.IndexOf(Choices, value) < 0)
            {
                return string.Format(ResourceUtility.GetString("Validate_NotAChoice"), caption, value);
            }
            // Module membership is checked only for reference types that have a module list, so an
            // empty Modules array accepts any name.
            if (IsReferenceType && Modules.Length > 0 && Array.IndexOf(Modules, value) < 0)
            {
                return string.Format(ResourceUtility.GetString("Validate_NoSuchModule"), caption, value);
            }
            if (IsNumber)
            {
                double number;
                // Invariant culture means "1.5" parses and "1,5" fails, whatever the machine's
                // locale.
                if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                {
                    return string.Format(ResourceUtility.GetString("Validate_NotANumber"), caption, value);
                }
                // Both bounds are inclusive: with Minimum 1 and Maximum 10, "10" passes and "10.5"
                // fails.
                if ((!double.IsNaN(Minimum) && number < Minimum) || (!double.IsNaN(Maximum) && number > Maximum))
                {
                    // The unit is passed with a leading space, or as an empty string when unset.
                    return string.Format(ResourceUtility.GetString("Validate_OutOfRange"), caption, value, Minimum, Maximum, string.IsNullOrEmpty(Unit) ? "" : " " + Unit);
                }
            }
            return null;
        }
    }
}
