using System;
using System.Dynamic;
using System.Xml.Linq;

namespace Gardalor.Util
{
    /// <summary>
    /// XML read as a dynamic object: a member is the first child element of that name, an index the
    /// value of the attribute of that name, and either is null when absent.
    /// </summary>
    public class DynamicXmlParser : DynamicObject
    {
        private readonly XElement _element;

        private DynamicXmlParser(XElement element)
        {
            _element = element;
        }

        public static dynamic CreateFromString(string xml, bool throwErrorIfNull)
        {
            if (xml == null)
            {
                if (throwErrorIfNull)
                {
                    throw new ArgumentNullException(nameof(xml));
                }
                return null;
            }
            return new DynamicXmlParser(XElement.Parse(xml));
        }

        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            XElement child = _element.Element(binder.Name);
            result = child == null ? null : new DynamicXmlParser(child);
            return true;
        }

        public override bool TryGetIndex(GetIndexBinder binder, object[] indexes, out object result)
        {
            result = _element.Attribute(indexes[0].ToString())?.Value;
            return true;
        }
    }
}
