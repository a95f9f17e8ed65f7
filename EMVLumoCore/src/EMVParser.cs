/*
 * Checks an XML message, against an XSD schema when SetSchema was called, and flattens the loaded
 * document into a Hashtable of element names and text. Validate must run first, since it loads
 * m_XMLDocument, which GetParameters then walks through ProcessChildNodes. Validate and
 * EMVValidationEventHandler share m_IsValid; the handler clears it instead of an exception being
 * thrown.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Schema;
using fi.zenleren.EMVLumoErrors;
using fi.zenleren.EMVLumoUtil;
using fi.zenleren.EMVLumoUtil.Storage;

namespace fi.zenleren {
    internal class EMVParser {
        public event ErrorMessageEventHandler HasErrorMessage;

        /// <summary>
        /// Without a subscriber the error goes to a debugging break marked as unhandled.
        /// </summary>
        private void OnErrors(string functionName, string errorMessage) {
            // Raise the event by using the () operator.
            if (HasErrorMessage != null) {
                HasErrorMessage("EMVParser", functionName, errorMessage);
            } else {
                Debugging.BreakHere("EMVParser", functionName, "[Event not handled] " + errorMessage);
            }
        }

        private Stream m_Schema;
        private XmlDocument m_XMLDocument;
        private DataStorage m_Storage;
        private TxtLogger m_TxtLogger;
        private bool m_IsValid = true;

        public EMVParser(ref DataStorage Storage, ref TxtLogger txtLogger) {
            m_Storage = Storage;
            m_TxtLogger = txtLogger;
        }

        public void SetSchema(string FileName) {
            // The schema is held in memory so each Validate can rewind and reread it without
            // touching the disk.
            m_Schema = new MemoryStream(File.ReadAllBytes(FileName));
        }

        /// <summary>
        /// Parse XML file
        /// </summary>
        public bool Validate(string message) {
            try {
                // Reset on each call, because the handler only ever clears it.
                m_IsValid = true;
                var settings = new XmlReaderSettings();

                if (m_Schema != null) {
                    settings.ValidationType = ValidationType.Schema;
                    // XmlSchema.Read consumes the stream, so it is rewound first; errors in the
                    // schema itself also reach the handler.
                    m_Schema.Seek(0, SeekOrigin.Begin);
                    var schema = XmlSchema.Read(m_Schema, EMVValidationEventHandler);
                    settings.Schemas.Add(schema);
                }
                else {
                    settings.ValidationType = ValidationType.None;
                }

                // With a handler attached, validation errors are reported here rather than thrown,
                // so the result comes from m_IsValid.
                settings.ValidationEventHandler += EMVValidationEventHandler;

                var stream = new MemoryStream();
                var utf8 = new UTF8Encoding();
                stream.Write(utf8.GetBytes(message), 0, utf8.GetByteCount(message));
                stream.Seek(0, SeekOrigin.Begin);

                XmlReader reader = XmlReader.Create(stream, settings);
                m_XMLDocument = new XmlDocument();
                // Malformed XML throws here and ends in a catch with false; with no schema this is
                // the only check.
                m_XMLDocument.Load(reader);

                if (m_IsValid) {
                    return true;
                }
            }
            catch (UnauthorizedAccessException e) {
                OnErrors("Validate(A)", e.Message);
                m_TxtLogger.Log(TxtLogger.LogLevel.Error, TxtLogger.LogType.ErrorLog, "XML validation failed. Permission ? (" + e.Message + ")");
                m_IsValid = false;
            }
            catch (Exception e) {
                OnErrors("Validate(B)", e.Message);
                m_TxtLogger.Log(TxtLogger.LogLevel.Error, TxtLogger.LogType.ErrorLog, "XML validation failed. (" + e.Message + ")");
                m_IsValid = false;
            }
            return false;
        }

        /// <summary>
        /// Validation event handler
        /// </summary>
        public void EMVValidationEventHandler(object sender, ValidationEventArgs args) {
            // Logs and clears the flag; Validate decides the result afterwards.
            m_IsValid = false;
            m_TxtLogger.Log(TxtLogger.LogLevel.Warning, TxtLogger.LogType.ErrorLog, "XML Validation event handler. (" + args.Message + ")");
        }
        
        /// <summary>
        /// Walks depth first, storing each Text node under the most recent element name, which
        /// lastTag carries across levels. Example:
        /// &lt;Req&gt;&lt;Pay&gt;&lt;Amount&gt;100&lt;/Amount&gt;&lt;/Pay&gt;&lt;/Req&gt; gives
        /// Amount=100. A repeated name makes Hashtable.Add throw, ending in GetParameters' catch.
        /// </summary>
        private void ProcessChildNodes(XmlNode parent, ref Hashtable ht, ref string lastTag, ref string text) {
            var nodeList = parent.ChildNodes;
            foreach (XmlNode node in nodeList) {
                if (node.NodeType == XmlNodeType.Element) {
                    lastTag = node.Name;
                }
                if (node.NodeType == XmlNodeType.Text) {
                    text = node.Value;
                    ht.Add(lastTag, text);
                }
                if (node.HasChildNodes) {
                    ProcessChildNodes(node, ref ht, ref lastTag, ref text);
                }
            }
        }

        /// <summary>
        /// Get parameters
        /// </summary>
        public Hashtable GetParameters() {
            try {
                var ht = new Hashtable();

                string lastTag = "";
                string text = "";

                // Before any Validate call the document is null, so this fails into the catch and
                // null is returned.
                XmlNode node = m_XMLDocument.DocumentElement;
                // MethodName is the name of the root's first child, Pay in the example above.
                ht.Add("MethodName", node.ChildNodes[0].Name);
                ProcessChildNodes(node, ref ht, ref lastTag, ref text);

                return ht;
            }
            catch (Exception e) {
                OnErrors("GetParameters", e.Message);
                m_TxtLogger.Log(TxtLogger.LogLevel.Error, TxtLogger.LogType.ErrorLog, "GetParameters failed: " + e.Message);
            }
            return null;
        }
    }
}
