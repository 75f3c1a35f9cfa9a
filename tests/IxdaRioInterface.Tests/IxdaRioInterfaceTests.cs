/*
 * Tests the interop class against the IxdaRioOpen.dll driver and its loopback bridge: loading and
 * disposing, connecting and reusing a connection, PDO and emergency delivery to callbacks, and SDO
 * transfers with retries and debug output. Bridge holds the shared pieces: the expected error
 * codes, a helper that loads and connects, the two imported Bus_ functions that put a PDO or
 * emergency on the bus, and Traced, which captures Trace output around an action. Received
 * messages pass from the callback thread to the test through blocking collections or reset events,
 * and each wait is bounded at five seconds.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

// The tests share the driver's static state (the stand-in's one bridge): run them one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ellalin.Metrology.Can.IxdaRio.Interop.Tests
{
    static class Bridge
    {
        // The stand-in's codes.
        public const int NotConnected = -2;
        public const int AlreadyConnected = -3;

        public static readonly IxdaRioBridgeAddress Address = new IxdaRioBridgeAddress("127.0.0.1");

        [DllImport("IxdaRioOpen.dll")]
        public static extern int Bus_SendPDO(int pdoNum, uint cobId, byte[] data, int size);

        [DllImport("IxdaRioOpen.dll")]
        public static extern int Bus_SendEmergency(byte nodeId, ushort errorCode, byte errorRegister, byte[] data, int size);

        /// <summary>
        /// Returns a loaded, connected instance that the caller must dispose. A second instance
        /// connecting while it is open gets AlreadyConnected unless it reuses the connection.
        /// </summary>
        public static IxdaRioInterface Connect()
        {
            IxdaRioInterface ixdaRio = new IxdaRioInterface();
            ixdaRio.Load();
            ixdaRio.Connect(Address);
            return ixdaRio;
        }

        /// <summary>
        /// The listener is removed in finally, so an action that throws cannot leave it among the
        /// global Trace listeners; the captured text is read after removal.
        /// </summary>
        public static string Traced(Action action)
        {
            StringWriter writer = new StringWriter();
            TextWriterTraceListener listener = new TextWriterTraceListener(writer);
            Trace.Listeners.Add(listener);
            try
            {
                action();
            }
            finally
            {
                Trace.Listeners.Remove(listener);
            }
            return writer.ToString();
        }
    }

    public class LoadTests
    {
        [Fact]
        public void LoadingTheDriverSetsIsLoaded()
        {
            using (IxdaRioInterface ixdaRio = new IxdaRioInterface())
            {
                ixdaRio.Load();
                Assert.True(ixdaRio.IsLoaded);
            }
        }

        [Fact]
        public void LoadingAWrongLibraryThrows()
        {
            using (IxdaRioInterface ixdaRio = new IxdaRioInterface())
            {
                // This library loads but lacks the driver's exports, so validation fails and the
                // message is expected to name CAN_Connect.
                ixdaRio.DllName = "libz.so.1";
                EntryPointNotFoundException exception = Assert.Throws<EntryPointNotFoundException>(() => ixdaRio.Load());
                Assert.Contains("CAN_Connect", exception.Message);
                Assert.False(ixdaRio.IsLoaded);
                // A name that resolves nowhere fails earlier, in LoadLibrary, with a
                // DllNotFoundException that carries the name.
                DllNotFoundException notFound = Assert.Throws<DllNotFoundException>(() => ixdaRio.Load("NoSuchDriver.dll"));
                Assert.Contains("NoSuchDriver.dll", notFound.Message);
            }
        }

        [Fact]
        public void DisposeFreesTheDriver()
        {
            IxdaRioInterface ixdaRio = new IxdaRioInterface();
            ixdaRio.Load();
            ixdaRio.Dispose();
            Assert.True(ixdaRio.IsDisposed);
            // After Dispose even a plain property such as DllName must throw, not only calls that
            // reach the driver.
            Assert.Throws<ObjectDisposedException>(() => ixdaRio.DllName);
        }
    }

    public class ConnectTests
    {
        [Fact]
        public void ConnectSetsIsConnected()
        {
            using (IxdaRioInterface ixdaRio = Bridge.Connect())
            {
                Assert.True(ixdaRio.IsConnected);
            }
        }

        [Fact]
        public void ConnectBeforeLoadThrows()
        {
            using (IxdaRioInterface ixdaRio = new IxdaRioInterface())
            {
                Assert.Throws<InvalidOperationException>(() => ixdaRio.Connect(Bridge.Address));
                Assert.False(ixdaRio.IsConnected);
            }
        }

        [Fact]
        public void SecondConnectionMustReuseTheOpenOne()
        {
            // first is disposed by hand after the using block. second only reuses first's
            // connection, so disposing second does not disconnect; first then closes it, and third
            // can open a fresh one.
            IxdaRioInterface first = Bridge.Connect();
            using (IxdaRioInterface second = new IxdaRioInterface())
            {
                second.Load();
                IxdaRioInteropException exception = Assert.Throws<IxdaRioInteropException>(() => second.Connect(Bridge.Address));
                Assert.Equal(Bridge.AlreadyConnected, exception.ErrorCode);
                // The message has a fixed format: the class name, an arrow, the driver function
                // and the raw code.
                Assert.Equal("IxdaRioInterface->CAN_Connect: -3", exception.Message);
                second.Connect(Bridge.Address, true);
                Assert.True(second.IsConnected);
            }
            first.Dispose();
            using (IxdaRioInterface third = Bridge.Connect())
            {
                Assert.True(third.IsConnected);
            }
        }
    }

    public class ReceiveTests
    {
        [Fact]
        public void PdosReachTheCallbackInOrder()
        {
            // Each item records the PDO and the name of the thread the callback ran on.
            BlockingCollection<Tuple<IxdaRioPdo, string>> received = new BlockingCollection<Tuple<IxdaRioPdo, string>>();
            using (IxdaRioInterface ixdaRio = Bridge.Connect())
            {
                // null for the emergency handler is accepted when only PDOs are wanted.
                ixdaRio.RegisterEvents(pdo => received.Add(Tuple.Create(pdo, Thread.CurrentThread.Name)), null);
                Assert.Equal(0, Bridge.Bus_SendPDO(3, 0x183, new byte[] { 1, 2, 3 }, 3));
                Assert.Equal(0, Bridge.Bus_SendPDO(4, 0x184, new byte[] { 4 }, 1));
                Tuple<IxdaRioPdo, string> first;
                Tuple<IxdaRioPdo, string> second;
                Assert.True(received.TryTake(out first, 5000));
                Assert.True(received.TryTake(out second, 5000));
                // The callback must run on the thread named "Pdo Receive".
                Assert.Equal("Pdo Receive", first.Item2);
                Assert.Equal(3, first.Item1.PdoNumber);
                Assert.Equal(0x183u, first.Item1.CobId);
                // Three bytes sent give a three-byte Data array, because IxdaRioPdo keeps only the
                // bytes marked as received.
                Assert.Equal(new byte[] { 1, 2, 3 }, first.Item1.Data);
                Assert.Equal(4, second.Item1.PdoNumber);
            }
        }

        [Fact]
        public void EmergencyReachesTheCallback()
        {
            BlockingCollection<IxdaRioEmergency> received = new BlockingCollection<IxdaRioEmergency>();
            using (IxdaRioInterface ixdaRio = Bridge.Connect())
            {
                ixdaRio.RegisterEvents(null, received.Add);
                Assert.Equal(0, Bridge.Bus_SendEmergency(7, 0x8130, 0x11, new byte[] { 9 }, 1));
                IxdaRioEmergency emergency;
                Assert.True(received.TryTake(out emergency, 5000));
                Assert.Equal(7, emergency.NodeId);
                // 0x8130 sent as the error code comes back unchanged through the read at offset 0
                // in IxdaRioEmergency.
                Assert.Equal(0x8130, emergency.ErrorCode);
                Assert.Equal(0x11, emergency.ErrorRegister);
            }
        }

        [Fact]
        public void DisposeStopsTheReceiveThreads()
        {
            ManualResetEventSlim entered = new ManualResetEventSlim();
            ManualResetEventSlim release = new ManualResetEventSlim();
            IxdaRioInterface ixdaRio = Bridge.Connect();
            // The callback blocks until release is set, which keeps the receive thread busy.
            ixdaRio.RegisterEvents(pdo => { entered.Set(); release.Wait(); }, null);
            Assert.Equal(0, Bridge.Bus_SendPDO(1, 0x181, new byte[] { 1 }, 1));
            Assert.True(entered.Wait(5000));
            // Dispose runs on a pool thread so the test can see that it blocks.
            Task disposing = Task.Run(() => ixdaRio.Dispose());
            // The callback still runs, so Dispose waits for the thread before closing its event.
            Assert.False(disposing.Wait(200));
            // Once the callback returns, Dispose must finish within five seconds.
            release.Set();
            Assert.True(disposing.Wait(5000));
        }
    }

    public class SdoTests
    {
        [Fact]
        public void WrittenBytesReadBack()
        {
            using (IxdaRioInterface ixdaRio = Bridge.Connect())
            {
                // Five bytes are written and then read into eight: the count is 5, and the last
                // three zeros are left untouched.
                ixdaRio.SdoWrite(5, 0x2000, 1, new byte[] { 1, 2, 3, 4, 5 }, 5);
                byte[] data = new byte[8];
                Assert.Equal(5, ixdaRio.SdoRead(5, 0x2000, 1, data));
                Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 0, 0, 0 }, data);
            }
        }

        [Fact]
        public void AbortedReadIsRetriedThenThrown()
        {
            using (IxdaRioInterface ixdaRio = Bridge.Connect())
            {
                IxdaRioInteropSdoException exception = null;
                // exception is assigned inside the traced action so it can be checked after the
                // log is captured. A read of 0x2001 sub-index 0 is expected to abort on every
                // attempt.
                string log = Bridge.Traced(() => exception = Assert.Throws<IxdaRioInteropSdoException>(() => ixdaRio.SdoRead(5, 0x2001, 0, new byte[4])));
                Assert.Equal(0x06020000u, exception.Result.AbortCode);
                Assert.Contains("Retrying sdo read, retry count 1.", log);
                Assert.Contains("Retrying sdo read, retry count 2.", log);
                // Two retries, then the error: the third failure is not logged as a retry.
                Assert.DoesNotContain("retry count 3", log);
            }
        }

        [Fact]
        public void SdoBeforeConnectFails()
        {
            using (IxdaRioInterface ixdaRio = new IxdaRioInterface())
            {
                ixdaRio.Load();
                // Loaded but never connected: the driver's NotConnected code, -2, reaches the
                // caller as an IxdaRioInteropException, after the usual retries.
                IxdaRioInteropException exception = Assert.Throws<IxdaRioInteropException>(() => ixdaRio.SdoWrite(5, 0x2000, 1, new byte[1], 1));
                Assert.Equal(Bridge.NotConnected, exception.ErrorCode);
            }
        }

        [Fact]
        public void DebugLineShowsTheValue()
        {
            using (IxdaRioInterface ixdaRio = Bridge.Connect())
            {
                string log = Bridge.Traced(() =>
                {
                    ixdaRio.SdoWrite(5, 0x2002, 0, new byte[] { 0x34, 0x12 }, 2);
                    // 1.5f is 0x3FC00000 as bytes, so the log shows both the integer and the float
                    // reading.
                    ixdaRio.SdoWrite(5, 0x2003, 0, BitConverter.GetBytes(1.5f), 4);
                });
                Assert.Contains("index 0x2002, sub-index 0", log);
                // The line ends here, so the two-byte value gets no float reading; only the
                // four-byte value does.
                Assert.Contains(" - (UInt32):1234" + Environment.NewLine, log);
                Assert.Contains(" - (UInt32):3FC00000, (float32):1.5", log);
            }
        }
    }
}
