using System;
using fi.zenleren.EMVLumoUtil.Storage;

namespace fi.zenleren.EMVLumoUtil
{
    /// <summary>
    /// User interface texts from the translations of the data storage. The translation id of a text
    /// is "section.key".
    /// </summary>
    public class Translator
    {
        private DataStorage m_Storage;

        public Translator(DataStorage storage)
        {
            m_Storage = storage;
        }

        /// <summary>
        /// The stored text of the language, else the default text.
        /// </summary>
        public string GetTranslation(string languageId, string section, string key, string defaultText)
        {
            if (m_Storage == null)
                return defaultText;
            string text = m_Storage.GetTranslation(languageId, section + "." + key, defaultText);
            // Without a store DataStorage answers a single NUL character.
            return text == "\0" ? defaultText : text;
        }
    }
}
