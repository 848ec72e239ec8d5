/*
 * Collects name/value parameters from Parse's callbacks. StartElement on a param opens a buffer,
 * Characters appends each text piece, and EndElement stores the joined text under the name.
 * _paramName and _paramValue carry this state between the callbacks. _parameters keeps growing, so
 * a second Parse rewrites the same names. The typed getters parse the stored text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace com.sap.nw.nwbc.pipelib.NamedPipes
{
    /// <summary>
    /// A message with parameters &lt;P:param name="n"&gt;value&lt;/P:param&gt;, P being
    /// Config's global prefix. Numbers are read invariant, an IntPtr as a decimal Int64.
    /// </summary>
    public class PipeResultMessage : PipeMessage
    {
        private readonly Dictionary<string, string> _parameters = new Dictionary<string, string>();
        private string _paramName;
        private StringBuilder _paramValue;

        protected override void StartElement(string namespaceUri, string localName, string qName, Dictionary<string, string> attributes)
        {
            if (qName == Config.GetGlobalXML_NS() + ":param")
            {
                // A missing name attribute leaves _paramName null, so the value is gathered but
                // then dropped.
                attributes.TryGetValue("name", out _paramName);
                _paramValue = new StringBuilder();
            }
        }

        protected override void Characters(string text)
        {
            // Text outside any param is ignored, because _paramValue is null there.
            if (_paramValue != null)
            {
                _paramValue.Append(text);
            }
        }

        protected override void EndElement(string namespaceUri, string localName, string qName)
        {
            if (_paramValue != null && qName == Config.GetGlobalXML_NS() + ":param")
            {
                if (_paramName != null)
                {
                    // A repeated name keeps its last value.
                    _parameters[_paramName] = _paramValue.ToString();
                }
                // Reset so text after the element is not appended.
                _paramValue = null;
            }
        }

        public Dictionary<string, string>.Enumerator GetParameterEnumerator()
        {
            return _parameters.GetEnumerator();
        }

        public bool GetParameterValue(string name, out string value)
        {
            return _parameters.TryGetValue(name, out value);
        }

        public bool GetParameterValue(string name, out int value)
        {
            value = 0;
            // Stays 0 when the name is missing or the text does not parse. Leading and trailing
            // white space and a sign are allowed: " -5 " gives -5, while "1,000" fails.
            return GetParameterValue(name, out string text) && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        }

        public bool GetParameterValue(string name, out uint value)
        {
            value = 0;
            // A negative text such as "-1" fails here and returns false.
            return GetParameterValue(name, out string text) && uint.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        }

        public bool GetParameterValue(string name, out double value)
        {
            value = 0;
            // Exponents and a '.' point are accepted: "1.5e3" gives 1500, while "1,5" fails.
            return GetParameterValue(name, out string text) && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        public bool GetParameterValue(string name, out bool value)
        {
            value = false;
            // Accepts "true" and "false" in any case, but not "1".
            return GetParameterValue(name, out string text) && bool.TryParse(text, out value);
        }

        public bool GetParameterValue(string name, out IntPtr value)
        {
            value = IntPtr.Zero;
            long number;
            // For example, "65536" gives an IntPtr of 0x10000. In a 32-bit process, new IntPtr
            // throws OverflowException for values outside Int32.
            if (!GetParameterValue(name, out string text) || !long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
            {
                return false;
            }
            value = new IntPtr(number);
            return true;
        }
    }
} // namespace com.sap.nw.nwbc.pipelib.NamedPipes
