/*
 * Copies one emergency message out of the driver's native structure into managed fields, along
 * with the error type, bridge error and node number that the driver passes beside it. The
 * constructor reads the structure at fixed byte offsets, so the object keeps its values after the
 * native memory is gone. The properties only return the copied values.
 */
namespace Ellalin.Metrology.Can.IxdaRio.Interop
{
    /// <summary>
    /// An emergency message as the driver hands it over, with the node that sent it.
    /// </summary>
    public class IxdaRioEmergency
    {
        internal unsafe IxdaRioEmergency(int errorType, int bridgeError, CAN_EMCYMSG* emcyMsg, byte nodeId)
        {
            // wErrorCode, byErrorRegister, abyData[5], then dwTimeStamp.
            byte* bytes = (byte*)emcyMsg;
            this.errorType = errorType;
            this.bridgeError = bridgeError;
            this.nodeId = nodeId;
            // The offsets follow that layout: the error code at 0 and 1, the register at 2, five
            // data bytes at 3 to 7 and the time stamp from 8. Values of more than one byte are
            // read in the machine's byte order.
            this.errorCode = *(ushort*)bytes;
            this.errorRegister = bytes[2];
            this.data = new byte[5];
            for (int index = 0; index < 5; index++)
            {
                this.data[index] = bytes[3 + index];
            }
            this.timeStamp = *(uint*)(bytes + 8);
        }

        public int ErrorType
        {
            get
            {
                return this.errorType;
            }
        }

        public int BridgeError
        {
            get
            {
                return this.bridgeError;
            }
        }

        public byte NodeId
        {
            get
            {
                return this.nodeId;
            }
        }

        public ushort ErrorCode
        {
            get
            {
                return this.errorCode;
            }
        }

        public byte ErrorRegister
        {
            get
            {
                return this.errorRegister;
            }
        }

        public byte[] Data
        {
            get
            {
                return this.data;
            }
        }

        public uint TimeStamp
        {
            get
            {
                return this.timeStamp;
            }
        }

        private int errorType;

        private int bridgeError;

        private byte nodeId;

        private ushort errorCode;

        private byte errorRegister;

        private byte[] data;

        private uint timeStamp;
    }
}
