/*
 * Parses BER-TLV byte buffers into a singly linked chain of ber_tlv_item siblings joined by next,
 * and replaces the value of each constructed item with a recursively parsed child chain. A second
 * format, read as eight-byte headers through CommonFunctions.HexPairToChar, builds the same
 * structure and nests only tag 0x3e. Every parse failure returns null and goes to HasErrorMessage
 * subscribers, or to Debugging.BreakHere when none are attached. The search, pop and text helpers
 * walk only the sibling chain.
 */
using System;
using fi.zenleren.EMVLumoErrors;


namespace fi.zenleren.EMVLumoUtil.BerTlv
{
public class ber_tlv_parser
{
	private ErrorMessageEventHandler errorMessageHandler;

	/// <summary>
	/// Subscriptions use a compare-and-swap loop: if another thread changed the delegate between
	/// the read and the exchange, the combine or remove is retried on the newer value, so
	/// concurrent changes are not lost.
	/// </summary>
	public event ErrorMessageEventHandler HasErrorMessage
	{
		add
		{
			ErrorMessageEventHandler current = this.errorMessageHandler;
			ErrorMessageEventHandler previous;
			do {
				previous = current;
				ErrorMessageEventHandler combined = (ErrorMessageEventHandler)Delegate.Combine(previous, value);
				current = System.Threading.Interlocked.CompareExchange(ref this.errorMessageHandler, combined, previous);
			} while(current != previous);
		}
		remove
		{
			ErrorMessageEventHandler current = this.errorMessageHandler;
			ErrorMessageEventHandler previous;
			do {
				previous = current;
				ErrorMessageEventHandler reduced = (ErrorMessageEventHandler)Delegate.Remove(previous, value);
				current = System.Threading.Interlocked.CompareExchange(ref this.errorMessageHandler, reduced, previous);
			} while(current != previous);
		}
	}

	private void ReportError(string source, string message)
	{
		if(this.errorMessageHandler != null) {
			this.errorMessageHandler("ParseBerTlv issue", source, message);
		} else {
			Debugging.BreakHere("ParseBerTlv issue", source, "ParseBerTlv issue - " + message);
		}
	}
	public ber_tlv_parser()
	{
	}
	public ber_tlv_item ParseBerTlvBuffer(byte[] buffer)
	{
		return ParseBerTlvBuffer(buffer,0,buffer.Length);
	}
	public ber_tlv_item ParseBerTlvBuffer(byte[] buffer, int offset, int length)
	{
		// Fewer than two bytes cannot hold a tag and a length byte, so null is returned without
		// any report.
		if(length<2) return null;
		if(offset < 0 || offset > buffer.Length || length > buffer.Length - offset) {
			ReportError("Ber TLV", "Requested range exceeds buffer size");
			return null;
		}

		ber_tlv_item itemhead = new ber_tlv_item();
		ber_tlv_item item = null;
		ber_tlv_item current_item = itemhead;

		// From here length is an exclusive end index, so offset 3 and length 10 give 13.
		length += offset;

		while(offset < length) {
			if(item != null) {
				item.next = new ber_tlv_item();
				current_item = item.next;
			}

			current_item.tag = buffer[offset];

			// The low five bits all set in the first tag byte, and bit 0x80 in each later one, mark
			// another tag byte. Bytes are appended big-endian, so 9F 02 gives tag 0x9F02 and 82
			// stays one byte; more than four bytes overflow the uint.
			int more_mask = 0x1F;
			while( (buffer[offset]&more_mask) == more_mask ) {
				more_mask = 0x80;
				offset++;
				if(offset >= length) {
					ReportError("Ber TLV", "Tag exceeds buffer length");
					return null;
				}
				current_item.tag <<= 8;
				current_item.tag += buffer[offset];
			}
			offset++;
			if(offset >= length) {
				ReportError("Ber TLV", "Length field missing, tag = " + current_item.tag.ToString("x"));
				return null;
			}
			int current_item_length = 0;
			// Bit 0x80 selects the long form, whose low seven bits count the big-endian length
			// bytes that follow: 81 C8 gives 200, and 0x80 alone gives zero. A four-byte value
			// past int range turns negative and is caught by the check below.
			if((buffer[offset] & 0x80) == 0x80) {
				int bytecount = buffer[offset]-128;
				offset++;

				if(bytecount > 4 || bytecount > length - offset) {
					ReportError("Ber TLV", "Invalid length field, tag = " + current_item.tag.ToString("x"));
					return null;
				}

				while(bytecount-->0) {
					current_item_length <<= 8;
					current_item_length += buffer[offset++];
				}
			} else {
				current_item_length = buffer[offset];
				offset++;
			}

			if(current_item_length < 0 || current_item_length > length - offset) {
				ReportError("Ber TLV", "Item length exceeds buffer length, tag = " + current_item.tag.ToString("x"));
				return null;
			}

			// Zero-length items get empty data.
			if(current_item_length > 0) {
				current_item.data = new byte[current_item_length];
				Array.Copy(buffer,offset,current_item.data,0,current_item_length);
				offset+=current_item_length;
			} else {
				current_item.data = new byte[0];
			}

			item = current_item;
			current_item = null;
		}

		// optionally parse childs
		itemhead = ParseBerTlvChilds(itemhead);

		return itemhead;
	}

	/// <summary>
	/// For each non-empty item whose first tag byte has bit 0x20 set, parses its value into child
	/// and drops data. ParseBerTlvBuffer calls this again, so nesting is expanded recursively.
	/// Running it twice on one chain reports every already expanded item, because their data is now
	/// null.
	/// </summary>
	public ber_tlv_item ParseBerTlvChilds(ber_tlv_item item)
	{
		if(item!=null) {

			ber_tlv_item current_item = item;
			while(current_item != null) {
				if(current_item.data == null) {					
					ReportError("Ber TLV", "Item data is null, tag = " + current_item.tag.ToString("x"));
				}
				else if(current_item.data.Length!=0) {
					uint tag = current_item.tag;

					// Shifts the tag down to its first byte, so 0xBF0C becomes 0xBF, which has bit
					// 0x20 set.
					while(tag>256) {
						tag>>=8;
					}

					if( (tag&0x20) == 0x20  ) {
						current_item.child = ParseBerTlvBuffer(current_item.data);
						current_item.data = null;
					}
				}

				current_item = current_item.next;
			}
		}
		return item;
	}

	/// <summary>
	/// Renders each tag in unpadded lowercase hex, followed by its value bytes as uppercase hex
	/// pairs or by its child chain in parentheses. Length fields are omitted, so tag 70 holding 5A
	/// 01 12 gives "70(5a12)".
	/// </summary>
	public string ReturnBerTlvItemsToBuffer(ber_tlv_item chain)
	{
		string out_sdata = String.Empty;

		while(chain != null) {
			out_sdata += chain.tag.ToString("x");
			if(chain.data != null) {
				for(int i = 0; i<chain.data.Length;i++)
				{
					out_sdata += chain.data[i].ToString("X2");
				}
			}
			else if(chain.child != null) {
				out_sdata += "(";
				out_sdata += ReturnBerTlvItemsToBuffer(chain.child);
				out_sdata += ")";
			}
			chain = chain.next;
		}
		return out_sdata;
	}

	public ber_tlv_item ParseTonyTlvBuffer(byte[] buffer)
	{
		return ParseTonyTlvBuffer(buffer,0,buffer.Length);
	}
	/// <summary>
	/// Each item needs an eight-byte header read as four two-byte fields; unlike the BER path, a
	/// zero length leaves data null.
	/// </summary>
	public ber_tlv_item ParseTonyTlvBuffer(byte[] buffer, int offset, int length)
	{
		if(length<2) return null;
		if(offset < 0 || offset > buffer.Length || length > buffer.Length - offset) {
			ReportError("Tony TLV", "Requested range exceeds buffer size");
			return null;
		}

		ber_tlv_item itemhead = new ber_tlv_item();
		ber_tlv_item item = null;
		ber_tlv_item current_item = itemhead;

		length += offset;

		while(offset < length) {
			if(item != null) {
				item.next = new ber_tlv_item();
				current_item = item.next;
			}

			if(length - offset < 8) {
				ReportError("Tony TLV", "Item header exceeds buffer length");
				return null;
			}

			// The two tag fields are added rather than shifted together, while the two length
			// fields below form a high and a low byte.
			current_item.tag = (uint)CommonFunctions.HexPairToChar(buffer,offset);
			offset+=2;
			current_item.tag +=  (uint)CommonFunctions.HexPairToChar(buffer,offset);
			offset+=2;

			int current_item_length = CommonFunctions.HexPairToChar(buffer,offset);
			offset+=2;
			current_item_length <<= 8;
			current_item_length += CommonFunctions.HexPairToChar(buffer,offset);
			offset+=2;

			if(current_item_length < 0 || current_item_length > length - offset) {
				ReportError("Tony TLV", "Item length exceeds buffer length, tag = " + current_item.tag.ToString("x"));
				return null;
			}

			if(current_item_length > 0) {
				current_item.data = new byte[current_item_length];
				Array.Copy(buffer,offset,current_item.data,0,current_item_length);
				offset+=current_item_length;
			}

			item = current_item;
			current_item = null;
		}

		// optionally parse childs
		itemhead = ParseTonyTlvChilds(itemhead);

		return itemhead;
	}

	public ber_tlv_item ParseTonyTlvChilds(ber_tlv_item item)
	{
		if(item!=null) {
			ber_tlv_item current_item = item;
			while(current_item != null) {
				if(current_item.data != null && current_item.data.Length!=0 && current_item.tag == 0x3e) {
					current_item.child = ParseTonyTlvBuffer(current_item.data);
					current_item.data = null;
				}	
				
				current_item = current_item.next;
			}
		}
		return item;
	}

	/// <summary>
	/// A null item, or one whose data moved into child, gives an empty string; code page 28605 is
	/// tried first and ASCII is used if the platform cannot supply it.
	/// </summary>
	public string ReturnDataFromBerTlvItem(ber_tlv_item item)
	{
		string s_data = String.Empty;

		if(item != null && item.data != null) {
            System.Text.Encoding encoding;
            try
            {
                encoding = System.Text.Encoding.GetEncoding(28605);
            }
            catch
            {
                encoding = System.Text.Encoding.ASCII;
            }

			s_data = encoding.GetString(item.data,0,item.data.Length);
		}
		return s_data;
	}

	public string FindBerTlvItemFromChainAndReturnData(ber_tlv_item chain,uint tag)
	{
		ber_tlv_item temporaryitem = FindItemFromBerTlvChain(chain, tag);
		return ReturnDataFromBerTlvItem(temporaryitem);
	}

	/// <summary>
	/// Returns the first sibling with an exact tag match; children are not searched, so a tag
	/// nested inside a constructed item is not found from the top chain.
	/// </summary>
	public ber_tlv_item FindItemFromBerTlvChain(ber_tlv_item chain,uint tag)
	{
		while(chain!=null) {
			if(chain.tag == tag) {
				return chain;
			}
			chain = chain.next;
		}
		return null;
	}

	public string FindPopReturnDataFromBerTlvChain(ref ber_tlv_item chain, uint tag)
	{
		ber_tlv_item temporaryitem = FindAndPopBerTlvItem(ref chain, tag);
		return ReturnDataFromBerTlvItem(temporaryitem);
	}

	/// <summary>
	/// Unlinks and returns the first sibling with the tag, or null. When the head matches, the
	/// caller's reference moves to the second item. The popped item keeps its next link, so walking
	/// from it still reaches the rest of the chain.
	/// </summary>
	public ber_tlv_item FindAndPopBerTlvItem(ref ber_tlv_item chain, uint tag)
	{
		ber_tlv_item itemtobereturned = null;
		ber_tlv_item chain_temporary = chain;
		bool found = false;

		if(chain != null) {
			if(chain.tag == tag) {
				itemtobereturned = chain;
				chain = chain.next;
				found = true;
			} else {
				while(true) {
					while(chain_temporary.next != null) {
						itemtobereturned = chain_temporary.next;
						if(itemtobereturned.tag == tag) {
							chain_temporary.next = itemtobereturned.next;
							found = true;
							break;
						}
						chain_temporary = chain_temporary.next;
					}
					break;
				}
			}
		}
		if(found == true)
			return itemtobereturned;
		else
			return null;
	}
}
}
