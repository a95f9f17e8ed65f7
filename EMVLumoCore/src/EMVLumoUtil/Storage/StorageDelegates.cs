/*
 * Delegate types for storage debug messages and for logged raw serial bytes.
 */
namespace fi.zenleren.EMVLumoUtil.Storage
{
    public delegate void DebugMessageEventHandler(string message);

    public delegate void LoggedSerialDataEventHandler(byte[] data);
}
