namespace fi.zenleren.EMVLumoUtil.BerTlv
{
/// <summary>
/// Node of a TLV tree: next links siblings and child links the first nested item.
/// </summary>
public class ber_tlv_item
{
	public uint tag;
	public ber_tlv_item child;
	/// <summary>
	/// Empty when the length is zero, and null after the value was parsed into child.
	/// </summary>
	public byte[] data;
	public ber_tlv_item next;
	public ber_tlv_item()
	{
	}
}
}
