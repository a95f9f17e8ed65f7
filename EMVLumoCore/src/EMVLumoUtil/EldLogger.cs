using System;
using System.Runtime;
using System.Text;
using System.IO;
using fi.zenleren.EMVLumoUtil.Storage;

namespace fi.zenleren.EMVLumoUtil
{
    /// <summary>
    /// Box side debug serial logger.
    /// </summary>
	public class EldLogger
	{
		private DataStorage m_Storage;
        private bool m_DebugOn;

        /// <summary>
        /// 
        /// </summary>
        /// <param name="onlyParser">If on true, used for parsing data files instead of from live.</param>
        public EldLogger(bool onlyParser)
        {
        }

		/// <summary>
		/// Only a stored "BoxRS232" value of exactly "1" turns on the daily file. Storage logging
		/// happens either way. Objects built with the parser constructor have no storage, so
		/// LogSerial swallows its own failure and records nothing.
		/// </summary>
		public EldLogger( ref DataStorage storage)
		{
			m_Storage = storage;
			string boxRs232 = "";
			storage.GetSettingString("BoxRS232",ref boxRs232);

            if (boxRs232 == "1")
            {
                m_DebugOn = true;
            }
        }

		#region Fuck up key
		/// <summary>
		/// This should be done outside this class, but harcoded here anyways..
		/// </summary>
		/// <param name="key"></param>
		/// <returns></returns>
		public uint fuckUpKey(uint key)
		{
			uint fukedKey = 0;
			uint bit = 1;
			uint pattern;
			// Walks the bits from lowest to highest and clears each one it finds, so the loop ends
			// once the highest set bit is handled. Zero returns zero.
			while (key != 0)
			{
				pattern = key & bit;
				if (pattern != 0)
				{
					// bits were not in correct order...
					switch (pattern)
					{
						case 0x00000001:
							fukedKey += 0x00020000;
							break;
						case 0x00000002:
							fukedKey += 0x00000800;
							break;
						case 0x00000004:
							fukedKey += 0x00800000;
							break;
						case 0x00000008:
							fukedKey += 0x00001000;
							break;
						case 0x00000010:
							fukedKey += 0x01000000;
							break;
						case 0x00000020:
							fukedKey += 0x40000000;
							break;
						case 0x00000040:
							fukedKey += 0x00004000;
							break;
						case 0x00000080:
							fukedKey += 0x00000400;
							break;
						case 0x00000100:
							fukedKey += 0x08000000;
							break;
						case 0x00000200:
							fukedKey += 0x10000000;
							break;
						case 0x00000400:
							fukedKey += 0x00000080;
							break;
						case 0x00000800:
							fukedKey += 0x00000002;
							break;
						case 0x00001000:
							fukedKey += 0x00000008;
							break;
						case 0x00002000:
							fukedKey += 0x00400000;
							break;
						case 0x00004000:
							fukedKey += 0x00000040;
							break;
						case 0x00008000:
							fukedKey += 0x00100000;
							break;
						case 0x00010000:
							fukedKey += 0x04000000;
							break;
						case 0x00020000:
							fukedKey += 0x00000001;
							break;
						case 0x00040000:
							fukedKey += 0x00200000;
							break;
						case 0x00080000:
							fukedKey += 0x20000000;
							break;
						case 0x00100000:
							fukedKey += 0x00008000;
							break;
						case 0x00200000:
							fukedKey += 0x00040000;
							break;
						case 0x00400000:
							fukedKey += 0x00002000;
							break;
						case 0x00800000:
							fukedKey += 0x00000004;
							break;
						case 0x01000000:
							fukedKey += 0x00000010;
							break;
						case 0x02000000:
							fukedKey += 0x80000000;
							break;
						case 0x04000000:
							fukedKey += 0x00010000;
							break;
						case 0x08000000:
							fukedKey += 0x00000100;
							break;
						case 0x10000000:
							fukedKey += 0x00000200;
							break;
						case 0x20000000:
							fukedKey += 0x00080000;
							break;
						case 0x40000000:
							fukedKey += 0x00000020;
							break;
						case 0x80000000:
							fukedKey += 0x02000000;
							break;						
						default:
							break;
					}

					// remove found key
					key -= bit;
				}
				bit <<= 1;
			}
			return fukedKey;
		}
		#endregion

		#region Fuck up bytearray
		/// <summary>
		/// This is not the smartest way to fuck up a byte array, but works for testing purposes
		/// </summary>
		/// <param name="key">32 bits</param>
		/// <param name="data">input data</param>
		/// <param name="offset">from where</param>
		/// <param name="length">until here</param>
		/// <returns>fucked data</returns>
		public byte[] fuckUpArray(uint key, ref byte[] data, Int32 offset, Int32 length)
		{
			// GetBytes follows host byte order, so the key stream depends on the host's
			// endianness. The XOR changes data in place and is also returned. Running it again
			// with the same key restores the bytes.
			byte[] numbers = BitConverter.GetBytes(key);
			numbers[0] = (byte)(numbers[0] ^ (byte)0x61);
			numbers[1] = (byte)(numbers[1] ^ (byte)0x7D);
			numbers[2] = (byte)(numbers[2] ^ (byte)0xA);
			numbers[3] = (byte)(numbers[3] ^ (byte)0xEE);

			// The starting key byte comes from the low two bits of numbers[2], and i then cycles
			// 0..3.
			byte i = (byte)(numbers[2] & (byte)0x3);
			for (int j = offset; j < offset + length; j++)
			{
				data[j] = (byte)(data[j] ^ numbers[i++]);
				if (i == 4) i = 0;
			}
			return data;
		}
		#endregion

		private void WriteNewLog( string appdir, ref byte[] data)
		{
			// The caller passes a date-stamped prefix, so each day appends to its own file,
			// relative to the current directory. Append creates the file if it is missing.
			FileStream logFile = new FileStream( appdir + "SERIAL.LOG", FileMode.Append, FileAccess.Write);
			try
			{
				logFile.Write( data, 0, data.Length);
			}
			finally
			{
				logFile.Close();
			}
		}

        /// <summary>
        /// Store received or transmitted data for debugging.
        /// </summary>
        /// <param name="Tx">True if transmitted data, false if received.</param>
        /// <param name="Http">True if the source is commnet terminal or linking. If false it came from USB, which is for traffic from(to) eld.</param>
        /// <param name="data">data</param>
        public void LogSerial(bool Tx, bool Http, byte[] data)
		{
			try 
			{
				uint dataLen = (uint)data.Length;
				// Payloads over 2048 bytes are cut to 2048. The length sits in the low bits, and
				// the top two bits carry the direction and source flags.
				if (dataLen > 2048) dataLen = 2048;
				uint first = dataLen;

				// define direction "to" is one, "from" is zero bit
				if (Tx == true) first |= 0x80000000;
                if (Http == true) first |= 0x40000000;

				// The scrambled header is also the key for the rest of the record, so it stays
				// unscrambled at offset 0.
				first = fuckUpKey(first);

				byte[] tmpLen = BitConverter.GetBytes(first);

				// this is TICKS, lenght of *64
				long tmpTick = DateTime.Now.Ticks;
				byte[] tmpTic = BitConverter.GetBytes(tmpTick);

				// combine first two into new single byte array
				byte[] newData = new byte[12+dataLen];
				Array.Copy(tmpLen, 0, newData, 0, 4);
				tmpLen = null;
				Array.Copy(tmpTic, 0, newData, 4, 8);
				tmpTic = null;
				Array.Copy(data, 0, newData, 12, (int)dataLen);

				// everything after first 32-bit key fuck up the data
				fuckUpArray(first, ref newData, 4, (newData.Length-4));

                //log it always to ELDServer's SQLite file, first, so a failing daily file cannot skip it
                m_Storage.PassSerialData(newData);

                //log it to serial.log if opened running
                if (m_DebugOn == true)
                {
                    WriteNewLog(DateTime.Now.ToString("SERIAL-yyyy_MM_dd"), ref newData);
                }
            } 
			catch(Exception e) 
			{
				string error = e.Message;
				if (m_Storage != null)
				{
					// Failures never leave this method. They go to the storage error log only if
					// storage exists.
					m_Storage.LogError("Box_F", "RS232", error );
				}
			}
		}

    }
}
