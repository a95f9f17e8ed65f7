/*
 * Builds the XML text of single messages. Each result is a root element named by
 * Constant.RootElement in namespace Constant.NameSpace, holding one child named for the property,
 * method or event, with any values as text nodes. Every element is created in the same namespace,
 * so children inherit the root's default namespace and no xmlns="" appears. The result is the
 * document's OuterXml, which has no XML declaration because none is added.
 */
using System.Collections.Generic;
using System.Xml;

namespace LumoAPI
{
    static class XmlFormatter
    {
        private const string xmlns = Constant.NameSpace;

        public static string GetSetPropertyMessage(LumoProperty property, object value)
        {
            var doc = new XmlDocument();
            var root = doc.CreateElement(Constant.RootElement, xmlns);
            var setPropertyNode = doc.CreateElement("Set" + property.ToString(), xmlns);
            var valueNode = doc.CreateElement("Value", xmlns);
            // A null value throws here. Example: SetProperty with Amount and 1500 gives a
            // SetAmount element whose Value child holds "1500"; a bool gives "True" or "False" and
            // an enum gives its member name.
            var valueText = doc.CreateTextNode(value.ToString());
            valueNode.AppendChild(valueText);
            setPropertyNode.AppendChild(valueNode);
            root.AppendChild(setPropertyNode);
            doc.AppendChild(root);

            return doc.OuterXml;
        }

        public static string GetGetPropertyMessage(LumoProperty property)
        {
            var doc = new XmlDocument();
            var root = doc.CreateElement(Constant.RootElement, xmlns);
            // Gives a property read an empty element, such as GetPAN, with no Value child.
            var getPropertyNode = doc.CreateElement("Get" + property.ToString(), xmlns);
            root.AppendChild(getPropertyNode);
            doc.AppendChild(root);

            return doc.OuterXml;
        }

        public static string GetMethodMessage(LumoMethod method, Dictionary<LumoParameter, string> parameters)
        {
            var doc = new XmlDocument();
            var root = doc.CreateElement(Constant.RootElement, xmlns);
            var methodNode = doc.CreateElement(method.ToString(), xmlns);

            // A null dictionary yields an empty method element with no parameter children.
            if (parameters != null)
            {
                foreach (var parameter in parameters)
                {
                    var paramNode = doc.CreateElement(parameter.Key.ToString(), xmlns);
                    // XmlDocument escapes characters such as '<' and '&' in text nodes when it
                    // writes OuterXml, so values need no escaping beforehand.
                    var paramText = doc.CreateTextNode(parameter.Value);

                    paramNode.AppendChild(paramText);
                    methodNode.AppendChild(paramNode);
                }
            }

            root.AppendChild(methodNode);
            doc.AppendChild(root);

            return doc.OuterXml;
        }

        /// <summary>
        /// Same shape as GetMethodMessage; only the source of the element name differs.
        /// </summary>
        public static string GetEventMessage(LumoEvent lumoEvent, Dictionary<LumoParameter, string> parameters)
        {
            var doc = new XmlDocument();
            var root = doc.CreateElement(Constant.RootElement, xmlns);
            var eventNode = doc.CreateElement(lumoEvent.ToString(), xmlns);

            if (parameters != null)
            {
                foreach (var parameter in parameters)
                {
                    var paramNode = doc.CreateElement(parameter.Key.ToString(), xmlns);
                    var paramText = doc.CreateTextNode(parameter.Value);

                    paramNode.AppendChild(paramText);
                    eventNode.AppendChild(paramNode);
                }
            }

            root.AppendChild(eventNode);
            doc.AppendChild(root);

            return doc.OuterXml;
        }
    }
}
