using System;

namespace fi.zenleren.EMVLumoDevice
{
    // current device response variables
    internal class SagemResponse
    {
        private byte[]                  m_CommandID = new byte[2];
        private byte[]                  m_TransactionID = new byte[2];
        /// <summary>
        /// Stays UnknownError until a parse succeeds.
        /// </summary>
        private Sagem.SagemStatus       m_CmdStatus = Sagem.SagemStatus.UnknownError;
        private byte[]                  m_CommandData = new byte[0];        
        private byte[]                  m_SerialFrame = new byte[7];
        private byte[]                  m_SerialCrc = new byte[2];
        /// <summary>
        /// Only ParseMessage sets this, because the property has no setter.
        /// </summary>
        private SagemMessage.SagemCommands m_CommandType;
        private int                     m_DataLength;
        private byte[]                  m_Data = new byte[0];

        public byte[] SerialFrame
        {
            get
            {
                return m_SerialFrame;
            }
            set
            {
                m_SerialFrame = value;
            }
        } // SerialFrame

        public byte[] SerialCrc
        {
            get
            {
                return m_SerialCrc;
            }
            set
            {
                m_SerialCrc = value;
            }
        } // SerialCrc
        
        public SagemMessage.SagemCommands CommandType
        {
            get
            {
                return m_CommandType;
            }
        } // CommandType

        public byte[] CommandID
        {
            get
            {
                return m_CommandID;
            }
            set
            {
                m_CommandID = value;
            }
        } // CommandID

        public byte[] TransactionID
        {
            get
            {
                return m_TransactionID; 
            }
            set
            {
                m_TransactionID = value;
            }
        } // TransactionID

        public Sagem.SagemStatus CommandStatus
        {
            get
            {
                return m_CmdStatus;
            }
            set
            {
                m_CmdStatus = value;
            }
        } // CommandStatus

        public byte[] CommandData
        {
            get
            {
                return m_CommandData;
            }
            set
            {
                m_CommandData = value;
            }
        } // CommandData

        /// <summary>
        /// Data must hold at least seven bytes: type in bytes 0-1 (big-endian), command ID in 2-3,
        /// transaction ID in 4-5 and status in 6. With a shorter Data it returns false and changes
        /// nothing.
        /// </summary>
        public bool ParseMessage()
        {
            bool result = false;

            if (m_Data.Length >= 7)
            {
                // get type
                m_CommandType = (SagemMessage.SagemCommands) (m_Data[0] << 8 | m_Data[1]);

                // get command ID
                m_CommandID[0] = m_Data[2];
                // Bytes are written into whatever array CommandID holds, so an array set through
                // the property needs at least two elements.
                m_CommandID[1] = m_Data[3];

                // get transaction ID
                m_TransactionID[0] = m_Data[4];
                m_TransactionID[1] = m_Data[5];

                // get command status
                CommandStatus = (Sagem.SagemStatus) m_Data[6];
                
                result = true;
            } // m_Data.Length

            return result;
        } // ParseMessage

        public int DataLength
        {
            get
            {
                return m_DataLength; 
            }
            set
            {
                m_DataLength = value;
            }
        } // DataLength

        public byte[] Data
        {
            get
            {                
                return m_Data;
            }
            set
            {
                m_Data = value;
            }
        } // Data
    } // SagemResponse
} // fi.zenleren.EMVLumoDevice
