/*
 * Loads a native CAN bridge library at runtime and passes its PDO and emergency notifications to
 * managed callbacks, which run on two dedicated background threads. The constructor sets the
 * default library file name, clears the static function-pointer slots, allocates native event
 * state and starts both receive threads. Each thread blocks on a manual-reset event, drains a
 * synchronized queue and then clears the event. Native callbacks reach the object only through a
 * static instance field, which each new instance overwrites. Dispose(true) stops and joins the
 * threads before it releases native state; the finalizer path releases only native state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Threading;
using Microsoft.VisualC;
using Ellalin.Metrology.Common.Logging;

namespace Ellalin.Metrology.Can.IxdaRio.Interop
{


    public unsafe partial class IxdaRioInterface : IDisposable
    {


        /// <summary>
        /// The order matters: the static pointer slots are cleared and the static instance is set
        /// before the receive threads start. The threads run from construction onward, even before
        /// Load, and wait idle until signalled.
        /// </summary>
        public IxdaRioInterface()
        {
            // Load() reads this name when it is called, so a new DllName set before Load takes
            // effect and one set afterwards does not.
            this.ixdaRioDllName = "IxdaRioOpen.dll";
            this.hIxdaRioModule = null;
            // The slots are static, so building a second instance also clears any pointers that an
            // earlier instance loaded.
            this.InitializeFunctionPointers();
            this.sdoRetryCount = 2;
            // ApiRecvPdo and ApiRecvEmcy are static and forward to this field, so after this line
            // every native notification goes to the newest instance.
            IxdaRioInterface.ixdaRioInstance = this;
            ApiEvents* events = null;
            // Allocates one byte natively and constructs ApiEvents in place. If construction
            // throws, constructed stays false and the finally frees the raw block so it does not leak.
            // If allocation returns null, apiEvents stays null, and both dispose paths skip the
            // delete.
            ApiEvents* block = (ApiEvents*)NativeModule.New(1UL);
            bool constructed = false;
            try
            {
                if (block != null)
                {
                    events = NativeModule.ConstructApiEvents(block);
                    constructed = true;
                }
                else
                {
                    events = null;
                    constructed = true;
                }
            }
            finally
            {
                if (!constructed)
                {
                    NativeModule.Delete(block);
                }
            }
            this.apiEvents = events;
            // These fields keep the delegates that wrap the static trampolines reachable for as
            // long as this object lives.
            this.apiPdoReceived = new ApiReceivePdo(ApiRecvPdo);
            this.apiEmcyReceived = new ApiReceiveEmcy(ApiRecvEmcy);
            this.registeredPdos = new List<uint>();
            Queue pdoQueue = new Queue();
            // The synchronized wrapper makes Count and Dequeue on the receive thread safe while
            // other threads use the same queue.
            this.syncPdoQueue = Queue.Synchronized(pdoQueue);
            this.pdoSyncObject = new Object();
            // The event starts unsignalled, so the new thread blocks in WaitOne until it is set.
            this.pdoManualEvent = new ManualResetEvent(false);
            this.pdoReceiveThread = new Thread(new ThreadStart(PdoReceiveEventHandler));
            // A background thread does not hold the process open if Dispose is never called.
            this.pdoReceiveThread.IsBackground = true;
            this.pdoReceiveThread.Name = "Pdo Receive";
            this.pdoReceiveThread.Start();
            Queue emcyQueue = new Queue();
            // The emergency path is a separate copy of the PDO setup with its own queue, lock,
            // event and thread, so a slow handler on one path never delays the other.
            this.syncEmcyQueue = Queue.Synchronized(emcyQueue);
            this.emcySyncObject = new Object();
            this.emcyManualEvent = new ManualResetEvent(false);
            this.emcyReceiveThread = new Thread(new ThreadStart(EmergencyReceiveEventHandler));
            this.emcyReceiveThread.IsBackground = true;
            this.emcyReceiveThread.Name = "Emcy Receive";
            this.emcyReceiveThread.Start();
            this.sdoWriteTimer = new Stopwatch();
            this.sdoReadTimer = new Stopwatch();
        }

        /// <summary>
        /// Managed dispose path. It stops the receive threads, waiting for a running callback to
        /// return, closes the wait handles and then releases native state.
        /// </summary>
        private void DisposeAll()
        {
            // The flag must be set before the events are set. Otherwise a thread woken by Set
            // could drain, reset the event, see the flag still false and block forever, and then
            // Join would never return.
            this.stopReceiveThreads = true;
            this.pdoManualEvent.Set();
            this.emcyManualEvent.Set();
            // Join waits for any callback that is running, so no handler runs after Dispose
            // returns.
            this.pdoReceiveThread.Join();
            this.emcyReceiveThread.Join();
            // The handles are closed only after both threads have exited, because those threads
            // call WaitOne and Reset on them.
            this.pdoManualEvent.Close();
            this.pdoManualEvent = null;
            this.emcyManualEvent.Close();
            this.emcyManualEvent = null;
            this.Free();
            if (this.apiEvents != null)
            {
                NativeModule.Delete(this.apiEvents);
            }
            // Both dispose paths set this last. A second Dispose, or the finalizer after a
            // disposal that was not suppressed, then returns early.
            this.isDisposed = true;
        }

        /// <summary>
        /// This is the finalizer path. It does not touch the threads or the wait handles, because
        /// during finalization those managed objects may already have been finalized.
        /// </summary>
        private void DisposeNative()
        {
            this.Free();
            if (this.apiEvents != null)
            {
                NativeModule.Delete(this.apiEvents);
            }
            this.isDisposed = true;
        }

        /// <summary>
        /// This runs only when Dispose() was never called, because Dispose() suppresses
        /// finalization.
        /// </summary>
        ~IxdaRioInterface()
        {
            this.Dispose(false);
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// LinkDemand checks that the immediate caller has unmanaged-code permission.
        /// </summary>
        [SecurityPermission(SecurityAction.LinkDemand, UnmanagedCode=true)]
        public void Load()
        {
            this.Load(this.ixdaRioDllName);
        }

        /// <summary>
        /// Runs until Dispose stops the loop, and the thread is a background
        /// thread, so it never keeps the process alive. Callbacks run on this thread, not on the
        /// native caller's thread, so a slow pdoReceived handler delays later PDOs but never blocks
        /// the native library.
        /// </summary>
        private void PdoReceiveEventHandler()
        {
            while (!this.stopReceiveThreads)
            {
                // Either a producer or Dispose releases this wait, so the loop condition is
                // checked again only after a wakeup.
                this.pdoManualEvent.WaitOne();
                if (this.syncPdoQueue.Count > 0)
                {
                    do
                    {
                        IxdaRioPdo pdo = (IxdaRioPdo) this.syncPdoQueue.Dequeue();
                        // The callback field is read again for each item. With no callback
                        // registered, items are still dequeued and thrown away, so the queue does
                        // not grow.
                        if (this.pdoReceived != null)
                        {
                            this.pdoReceived(pdo);
                        }
                    }
                    while (this.syncPdoQueue.Count > 0);
                }
                // Count is checked again under pdoSyncObject before Reset, so the event is cleared
                // only if the queue is empty at that moment. A producer that enqueues and sets the
                // event under the same lock cannot have its signal lost.
                Monitor.Enter(this.pdoSyncObject);
                if (this.syncPdoQueue.Count == 0)
                {
                    this.pdoManualEvent.Reset();
                }
                Monitor.Exit(this.pdoSyncObject);
            }
        }

        /// <summary>
        /// Mirrors PdoReceiveEventHandler for emergency messages: same drain-then-reset under
        /// emcySyncObject, same background thread that Dispose stops.
        /// </summary>
        private void EmergencyReceiveEventHandler()
        {
            while (!this.stopReceiveThreads)
            {
                this.emcyManualEvent.WaitOne();
                if (this.syncEmcyQueue.Count > 0)
                {
                    do
                    {
                        // As on the PDO path, an emergency that arrives while emcyReceived is null
                        // is dequeued and dropped.
                        IxdaRioEmergency emergency = (IxdaRioEmergency) this.syncEmcyQueue.Dequeue();
                        if (this.emcyReceived != null)
                        {
                            this.emcyReceived(emergency);
                        }
                    }
                    while (this.syncEmcyQueue.Count > 0);
                }
                Monitor.Enter(this.emcySyncObject);
                if (this.syncEmcyQueue.Count == 0)
                {
                    this.emcyManualEvent.Reset();
                }
                Monitor.Exit(this.emcySyncObject);
            }
        }



        /// <summary>
        /// All 24 static entry-point slots start as null. The order here matches
        /// ValidateFunctionPointers.
        /// </summary>
        private void InitializeFunctionPointers()
        {
            IxdaRioInterface.lpfconnect = null;
            IxdaRioInterface.lpfdisconnect = null;
            IxdaRioInterface.lpfenumeratebridges = null;
            IxdaRioInterface.lpfsettcptimeout = null;
            IxdaRioInterface.lpfgetfirmwareversion = null;
            IxdaRioInterface.lpfgetbridgeconfiguration = null;
            IxdaRioInterface.lpfsetbridgeconfiguration = null;
            IxdaRioInterface.lpfresetbridge = null;
            IxdaRioInterface.lpfsetipaddress = null;
            IxdaRioInterface.lpfgetlastbridgeerror = null;
            IxdaRioInterface.lpfgetbridgeresetcode = null;
            IxdaRioInterface.lpftransmitpdo = null;
            IxdaRioInterface.lpfrequestpdo = null;
            IxdaRioInterface.lpfregisterpdo = null;
            IxdaRioInterface.lpfunregisterpdos = null;
            IxdaRioInterface.lpfsetpdobuffersize = null;
            IxdaRioInterface.lpfgetpdo = null;
            IxdaRioInterface.lpfsdoread = null;
            IxdaRioInterface.lpfsdowrite = null;
            IxdaRioInterface.lpfenumeratenodes = null;
            IxdaRioInterface.lpffindnode = null;
            IxdaRioInterface.lpfsetnodestate = null;
            IxdaRioInterface.lpfgetnodestate = null;
            IxdaRioInterface.lpfregisterevents = null;
        }

        /// <summary>
        /// Passes each of the 24 slots to ValidateFunctionPointer, together with the export name it
        /// belongs to.
        /// </summary>
        private void ValidateFunctionPointers()
        {
            IxdaRioInterface.ValidateFunctionPointer((void*)IxdaRioInterface.lpfconnect, "CAN_Connect");
            IxdaRioInterface.ValidateFunctionPointer((void*)IxdaRioInterface.lpfdisconnect, "CAN_Disconnect");
            IxdaRioInterface.ValidateFunctionPointer((void*)IxdaRioInterface.lpfenumeratebridges, "CAN_EnumerateBridges");
            IxdaRioInterface.ValidateFunctionPointer((void*)IxdaRioInterface.lpfsettcptimeout, "CAN_SetTCPTimeout");
            IxdaRioInterface.ValidateFunctionPointer((void*)IxdaRioInterface.lpfgetfirmwareversion, "CAN_GetFirmwareVersion");
            IxdaRioInterface.ValidateFunctionPointer((void*)IxdaRioInterface.lpfgetbridgeconfiguration, "CAN_GetBridgeConfiguration");
            IxdaRioInterface.ValidateFunctionPointer((void*)IxdaRioInterface.lpfsetbridgeconfiguration, "CAN_SetBridgeConfiguration");
            IxdaRioInterface.ValidateFunctionPointer((void*)IxdaRioInterface.lpfresetbridge, "CAN_ResetBridge");
            IxdaRioInterface.ValidateFunctionPointer((void*)IxdaRioInterface.lpfsetipaddress, "CAN_SetIPAddress");
            IxdaRioInterface.ValidateFunctionPointer((void*)IxdaRioInterface.lpfgetlastbridgeerror, "CAN_GetLastBridgeError");
            IxdaRioInterface.ValidateFunctionPointer((void*)IxdaRioInterface.lpfgetbridgeresetcode, "CAN_GetBridgeResetCode");
            IxdaRioInterface.ValidateFunctionPointer((void*)IxdaRioInterface.lpftransmitpdo, "CAN_TransmitPDO");
            IxdaRioInterface.ValidateFunctionPointer((void*)IxdaRioInterface.lpfrequestpdo, "CAN_RequestPDO");
            IxdaRioInterface.ValidateFunctionPointer((void*)IxdaRioInterface.lpfregisterpdo, "CAN_RegisterPDO");
            IxdaRioInterface.ValidateFunctionPointer((void*)IxdaRioInterface.lpfunregisterpdos, "CAN_UnregisterPDOs");
            IxdaRioInterface.ValidateFunctionPointer((void*)IxdaRioInterface.lpfsetpdobuffersize, "CAN_SetPDOBufferSize");
            IxdaRioInterface.ValidateFunctionPointer((void*)IxdaRioInterface.lpfgetpdo, "CAN_GetPDO");
            IxdaRioInterface.ValidateFunctionPointer((void*)IxdaRioInterface.lpfsdoread, "CAN_SDORead");
            IxdaRioInterface.ValidateFunctionPointer((void*)IxdaRioInterface.lpfsdowrite, "CAN_SDOWrite");
            IxdaRioInterface.ValidateFunctionPointer((void*)IxdaRioInterface.lpfenumeratenodes, "CAN_EnumerateNodes");
            IxdaRioInterface.ValidateFunctionPointer((void*)IxdaRioInterface.lpffindnode, "CAN_FindNode");
            IxdaRioInterface.ValidateFunctionPointer((void*)IxdaRioInterface.lpfsetnodestate, "CAN_SetNodeState");
            IxdaRioInterface.ValidateFunctionPointer((void*)IxdaRioInterface.lpfgetnodestate, "CAN_GetNodeState");
            IxdaRioInterface.ValidateFunctionPointer((void*)IxdaRioInterface.lpfregisterevents, "CAN_RegisterEvents");
        }

        /// <summary>
        /// The message has the form "IxdaRioInterface-&gt;CAN_SDORead: -5", and the raw return code
        /// is also kept in the exception.
        /// </summary>
        static IxdaRioInteropException NewIxdaRioException(string function, int retVal)
        {
            return new IxdaRioInteropException(String.Format("IxdaRioInterface->{0}: {1}", function, retVal.ToString()), retVal);
        }

        static EntryPointNotFoundException NewEntryPointNotFoundException(string function, string dll)
        {
            string str;
            // With a null or empty DLL name, the message names only the entry point.
            if (String.IsNullOrEmpty(dll))
            {
                str = String.Format("Unable to find entry point named {0} in Acquisition DLL.", function);
            }
            else
            {
                str = String.Format("Unable to find entry point named {0} in DLL {1}.", function, dll);
            }
            return new EntryPointNotFoundException(str);
        }

        InvalidOperationException NewInvalidDllHandleInvalidOpException(string function)
        {
            // Free runs as a side effect of building the exception, so the caller gets a released
            // library state along with the exception to throw.
            this.Free();
            return new InvalidOperationException(String.Format("IxdaRioOpen DLL handle is invalid, call to method [{0}] not allowed.", function));
        }


        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            // Repeated calls do nothing. The disposing flag chooses between the full managed path
            // and the native-only path.
            if (this.isDisposed)
            {
                return;
            }
            if (disposing)
            {
                this.DisposeAll();
            }
            else
            {
                this.DisposeNative();
            }
        }


        static void LogSdoRetry(Exception exception, string sdoType, int retryCount)
        {
            if (log.IsErrorEnabled)
            {
                string message;
                IxdaRioInteropException interopException = exception as IxdaRioInteropException;
                IxdaRioInteropSdoException sdoException = exception as IxdaRioInteropSdoException;
                // The interop type is checked first. For an IxdaRioInteropException with error
                // code -5 on a write, the text is the message, ", error code -5", a newline, then
                // "Retrying sdo write, retry count 1." if sdoType is "write" and retryCount is 1.
                if (interopException != null)
                {
                    message = String.Format(CultureInfo.InvariantCulture, "{0}, error code {1}{2}Retrying sdo {3}, retry count {4}.", exception.Message, interopException.ErrorCode, Environment.NewLine, sdoType, retryCount);
                }
                else if (sdoException != null)
                {
                    message = String.Format(CultureInfo.InvariantCulture, "{0}, ResultCode:{1}, AbortCode:{2}, {3}Retrying sdo {4}, retry count {5}.", exception.Message, sdoException.Result.ResultCode, sdoException.Result.AbortCode, Environment.NewLine, sdoType, retryCount);
                }
                else
                {
                    message = String.Format(CultureInfo.InvariantCulture, "{0}{1}Retrying sdo {2}, retry count {3}.", exception.Message, Environment.NewLine, sdoType, retryCount);
                }
                log.Error(message);
            }
        }

        public string DllName
        {
            get
            {
                // The getter and the setter both throw after disposal.
                if (this.isDisposed)
                {
                    throw new ObjectDisposedException(this.GetType().FullName);
                }
                return this.ixdaRioDllName;
            }
            set
            {
                if (this.isDisposed)
                {
                    throw new ObjectDisposedException(this.GetType().FullName);
                }
                this.ixdaRioDllName = value;
            }
        }

        public bool IsLoaded
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                if (this.isDisposed)
                {
                    throw new ObjectDisposedException(this.GetType().FullName);
                }
                return this.isLoaded;
            }
        }

        public int SdoRetryCount
        {
            get
            {
                // No range check or disposal check is done here; the constructor's starting value
                // equals DefaultSdoRetryCount.
                return this.sdoRetryCount;
            }
            set
            {
                this.sdoRetryCount = value;
            }
        }

        public bool IsDisposed
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                // Unlike the other properties, this one can be read after disposal.
                return this.isDisposed;
            }
        }

        static string ConvertSdoDataToString(byte[] data, int size)
        {
            byte[] buffer;
            string str = string.Empty;
            int intValue = 0;
            float floatValue = 0f;
            // For sizes up to 3, the value is zero-padded to 4 bytes. With size 2 and data {0x34,
            // 0x12}, the buffer is {34, 12, 00, 00}. On a little-endian machine BitConverter reads
            // this as 0x1234, giving " - (UInt32):1234". A size of 0 or less gives "0".
            if (size <= 3)
            {
                buffer = new byte[4];
                int index = 0;
                while (index < size)
                {
                    buffer[index] = data[index];
                    index++;
                }
                while (index < 4)
                {
                    buffer[index] = 0;
                    index++;
                }
                intValue = BitConverter.ToInt32(buffer, 0);
                str = String.Format(" - (UInt32):{0}", intValue.ToString("X"));
            }
            else if (size == 4)
            {
                buffer = new byte[4];
                for (int index = 0; index < 4; index++)
                {
                    buffer[index] = data[index];
                }
                intValue = BitConverter.ToInt32(buffer, 0);
                floatValue = BitConverter.ToSingle(buffer, 0);
                str = String.Format(" - (UInt32):{0}, (float32):{1}", intValue.ToString("X"), floatValue);
            }
            return str;
        }


        public void RegisterEvents(PdoReceivedCallback pdoReceivedCallback, EmergencyReceivedCallback emergencyReceivedCallback)
        {
            if (this.isDisposed)
            {
                throw new ObjectDisposedException(this.GetType().FullName);
            }
            // Both callbacks are replaced together, and null turns a path off. The receive threads
            // read these fields for each item, so a change applies from the next queued item.
            this.pdoReceived = pdoReceivedCallback;
            this.emcyReceived = emergencyReceivedCallback;
        }

        private static void ApiRecvEmcy(int errorType, int bridgeError, CAN_EMCYMSG emcyMsg, byte nodeId)
        {
            // This static entry point has no instance of its own. It uses whatever ixdaRioInstance
            // holds when the native side calls in.
            ixdaRioInstance.ApiEmergencyErrorEvent(errorType, bridgeError, emcyMsg, nodeId);
        }



        private static void ApiRecvPdo(int pdoNum, int overRun)
        {
            ixdaRioInstance.ApiPdoReceiveEvent(pdoNum, overRun);
        }

        public static IxdaRioInterface GetClass()
        {
            // Returns the most recently constructed instance, or null before any has been built.
            // Disposal does not clear this value.
            return ixdaRioInstance;
        }

        public bool IsConnected
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return this.isConnected;
            }
        }

        public void Connect(IxdaRioBridgeAddress address)
        {
            // Calls the two-argument overload with false.
            Connect(address, false);
        }


        /// <summary>
        /// Both dispose paths set this. Most public members check it and throw
        /// ObjectDisposedException.
        /// </summary>
        private bool isDisposed;

        private bool isLoaded;

        private int sdoRetryCount;

        /// <summary>
        /// Points to the block allocated in the constructor, or is null. Both dispose paths delete
        /// it when it is not null.
        /// </summary>
        private ApiEvents* apiEvents;

        private ApiReceivePdo apiPdoReceived;

        private ApiReceiveEmcy apiEmcyReceived;

        private List<uint> registeredPdos;

        private PdoReceivedCallback pdoReceived;

        private EmergencyReceivedCallback emcyReceived;

        /// <summary>
        /// Each item is an IxdaRioPdo, and the PDO thread casts it back when it dequeues it.
        /// </summary>
        private Queue syncPdoQueue;

        private ManualResetEvent pdoManualEvent;

        private object pdoSyncObject;

        private Thread pdoReceiveThread;

        /// <summary>
        /// Each item is an IxdaRioEmergency, cast back on the emergency thread.
        /// </summary>
        private Queue syncEmcyQueue;

        private ManualResetEvent emcyManualEvent;

        private object emcySyncObject;

        private Thread emcyReceiveThread;

        /// <summary>
        /// The receive threads read this volatile flag without a lock on each loop pass, so
        /// Dispose's write becomes visible to them.
        /// </summary>
        private volatile bool stopReceiveThreads;

        private Stopwatch sdoWriteTimer;

        private Stopwatch sdoReadTimer;

        private bool isConnected;

        private bool reusingConnection;

        private string ixdaRioDllName;

        private FileVersionInfo dllVersion;

        /// <summary>
        /// This is null from construction until a load sets it.
        /// </summary>
        private HINSTANCE__* hIxdaRioModule;

        private static ILog log = LogManager.GetLogger("IxdaRioopen");

        /// <summary>
        /// The static trampolines and GetClass share this static field, which holds one instance
        /// per process.
        /// </summary>
        private static IxdaRioInterface ixdaRioInstance = null;

        public delegate void EmergencyReceivedCallback(IxdaRioEmergency emergency);

        public delegate void PdoReceivedCallback(IxdaRioPdo pdo);

        private delegate void ApiReceiveEmcy(int errorType, int bridgeError, CAN_EMCYMSG emcyMsg, byte nodeId);

        private delegate void ApiReceivePdo(int pdoNum, int overRun);

        /// <summary>
        /// Same value as the constructor's starting retry count, but declared as uint while the
        /// property is int.
        /// </summary>
        public const uint DefaultSdoRetryCount = 2;
    }
}

/// <summary>
/// Size = 12 fixes the unmanaged size at 12 bytes, although only one 4-byte field is declared.
/// </summary>
[DebugInfoInPDB]
[MiscellaneousBits(65)]
[StructLayout(LayoutKind.Sequential, Size = 12)]
[UnsafeValueType]
[NativeCppClass]
public struct CAN_EMCYMSG
{
      int num;

}

/// <summary>
/// Size = 20 sets the layout size beyond the single declared field.
/// </summary>
[DebugInfoInPDB]
[UnsafeValueType]
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 20)]
[MiscellaneousBits(65)]
 struct CAN_PDO
{
      int dwValidMask;

}

/// <summary>
/// The declared size is 12 bytes, but only one field is named.
/// </summary>
[DebugInfoInPDB]
[UnsafeValueType]
[StructLayout(LayoutKind.Sequential, Size = 12)]
[MiscellaneousBits(65)]
[NativeCppClass]
 struct CAN_SDORESULT
{
      int wResultCode;

}

/// <summary>
/// This is a 4-byte opaque handle type. Only its pointer, the value returned by
/// NativeModule.LoadLibrary, is ever used.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 4)]
[DebugInfoInPDB]
[MiscellaneousBits(65)]
[NativeCppClass]
 struct HINSTANCE__
{
      int unused;

}

/// <summary>
/// Has no fields; Size = 1 matches the one byte that the constructor allocates for it.
/// </summary>
[DebugInfoInPDB]
[MiscellaneousBits(65)]
[StructLayout(LayoutKind.Sequential, Size = 1)]
[NativeCppClass]
 struct ApiEvents
{
}

/// <summary>
/// The native module's global functions: allocation, ApiEvents' constructor, and the loader
/// calls, here through libdl.
/// </summary>
static unsafe class NativeModule
{
    [DllImport("libdl.so.2")]
    static extern void* dlopen(string fileName, int flags);

    [DllImport("libdl.so.2")]
    static extern void* dlsym(void* handle, string symbol);

    [DllImport("libdl.so.2")]
    static extern int dlclose(void* handle);

    [DllImport("libdl.so.2")]
    static extern IntPtr dlerror();

    /// <summary>
    /// RTLD_NOW makes dlopen resolve every symbol at load time, so an unresolved dependency fails
    /// the load rather than the first call.
    /// </summary>
    const int RTLD_NOW = 2;

    public static void* New(ulong size)
    {
        // Memory from AllocHGlobal must be released with FreeHGlobal, which Delete does.
        return Marshal.AllocHGlobal((IntPtr)(long)size).ToPointer();
    }

    public static void Delete(void* pointer)
    {
        Marshal.FreeHGlobal((IntPtr)pointer);
    }

    public static ApiEvents* ConstructApiEvents(ApiEvents* events)
    {
        // Returns the same pointer and writes nothing to it, because ApiEvents has no fields to
        // set up.
        return events;
    }

    public static HINSTANCE__* LoadLibrary(string fileName)
    {
        // dlopen returns null when the library cannot be loaded. The reason can then be read with
        // GetLastError.
        return (HINSTANCE__*)dlopen(fileName, RTLD_NOW);
    }

    public static void* GetProcAddress(HINSTANCE__* module, string procName)
    {
        // dlsym returns null when the symbol is not exported by the module.
        return dlsym(module, procName);
    }

    public static int FreeLibrary(HINSTANCE__* module)
    {
        // dlclose returns 0 on success and a nonzero value on failure.
        return dlclose(module);
    }

    public static string GetLastError()
    {
        // dlerror returns null when no error is pending, and PtrToStringAnsi then returns null.
        // Reading the error also clears it, so a second call returns null.
        return Marshal.PtrToStringAnsi(dlerror());
    }
}
