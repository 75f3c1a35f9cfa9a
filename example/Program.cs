/*
 * Runs the library end to end. It loads the driver, connects to a bridge at the loopback address,
 * writes two bytes to node 5's object 0x2000 sub-index 1 and reads them back. It then registers
 * PDO and emergency callbacks and puts one PDO and one emergency on the bus through the two
 * imported Bus_ functions. A countdown of two, signalled once by each callback, lets Main wait for
 * both before the using block disposes the interface.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using Ellalin.Metrology.Can.IxdaRio.Interop;

namespace Ellalin.Metrology.Can.IxdaRio.Example
{
    /// <summary>
    /// Uses each job of the library against the stand-in for the bridge, playing a node on its bus.
    /// </summary>
    static class Program
    {
        [DllImport("IxdaRioOpen.dll")]
        static extern int Bus_SendPDO(int pdoNum, uint cobId, byte[] data, int size);

        [DllImport("IxdaRioOpen.dll")]
        static extern int Bus_SendEmergency(byte nodeId, ushort errorCode, byte errorRegister, byte[] data, int size);

        static void Main()
        {
            // Each handler signals once, so the count reaches zero only after both messages have
            // arrived.
            CountdownEvent received = new CountdownEvent(2);
            using (IxdaRioInterface ixdaRio = new IxdaRioInterface())
            {
                ixdaRio.Load();
                Console.WriteLine("Loaded {0}: {1}", ixdaRio.DllName, ixdaRio.IsLoaded);
                ixdaRio.Connect(new IxdaRioBridgeAddress("127.0.0.1"));
                Console.WriteLine("Connected to 127.0.0.1: {0}", ixdaRio.IsConnected);

                ixdaRio.SdoWrite(5, 0x2000, 1, new byte[] { 0x34, 0x12 }, 2);
                byte[] data = new byte[4];
                // The four-byte buffer is offered whole; size is how many bytes the node supplied,
                // and only that many are printed.
                int size = ixdaRio.SdoRead(5, 0x2000, 1, data);
                Console.WriteLine("SDO node 5, 0x2000 sub-index 1: {0}", BitConverter.ToString(data, 0, size));

                ixdaRio.RegisterEvents(
                    pdo =>
                    {
                        Console.WriteLine("PDO {0}, COB-ID 0x{1:X}: {2}", pdo.PdoNumber, pdo.CobId, BitConverter.ToString(pdo.Data));
                        received.Signal();
                    },
                    emergency =>
                    {
                        Console.WriteLine("Emergency from node {0}: error code 0x{1:X4}, register 0x{2:X2}", emergency.NodeId, emergency.ErrorCode, emergency.ErrorRegister);
                        received.Signal();
                    });
                Bus_SendPDO(1, 0x185, new byte[] { 1, 2, 3 }, 3);
                Bus_SendEmergency(5, 0x8110, 0x11, new byte[0], 0);
                // The result of Wait is ignored, so after five seconds Main disposes and prints
                // even if a callback never came.
                received.Wait(5000);
            }
            Console.WriteLine("Disposed");
        }
    }
}
