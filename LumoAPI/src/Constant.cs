/*
 * Holds the root element name and namespace URI as compile-time constants.
 */
namespace LumoAPI {
    class Constant {
        public const string RootElement = "EMVLumo";
        public const string NameSpace = "http://www.paymentterminal.example/EMVLumo";
        public Constant() {

        }
    }
}
