using System.Collections.Generic;

namespace Ellalin.Metrology.Can.IxdaRio.Interop
{
    /// <summary>
    /// A PDO as the driver hands it over: its slot number, COB-ID, the data bytes that were
    /// received, the time stamp in milliseconds since connecting, and whether an earlier PDO in
    /// the slot was overrun.
    /// </summary>
    public class IxdaRioPdo
    {
        internal unsafe IxdaRioPdo(int pdoNumber, CAN_PDO* pdo, bool overRun)
        {
            // dwValidMask, dwCobId, dwTimeStamp, then abyData[8]; bit n of the mask is set when
            // abyData[n] was received.
            byte* bytes = (byte*)pdo;
            int validMask = *(int*)bytes;
            List<byte> data = new List<byte>();
            for (int index = 0; index < 8; index++)
            {
                if ((validMask & (1 << index)) != 0)
                {
                    data.Add(bytes[12 + index]);
                }
            }
            this.pdoNumber = pdoNumber;
            this.cobId = *(uint*)(bytes + 4);
            this.timeStamp = *(uint*)(bytes + 8);
            this.data = data.ToArray();
            this.overRun = overRun;
        }

        public int PdoNumber
        {
            get
            {
                return this.pdoNumber;
            }
        }

        public uint CobId
        {
            get
            {
                return this.cobId;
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

        public bool OverRun
        {
            get
            {
                return this.overRun;
            }
        }

        private int pdoNumber;

        private uint cobId;

        private byte[] data;

        private uint timeStamp;

        private bool overRun;
    }
}
