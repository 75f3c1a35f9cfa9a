/*
 * Binds the driver library at run time and wraps its functions for managed callers. Load resolves
 * the entry points into static function pointers, checks them and hands the native side two
 * callback delegates. Connect, SdoRead and SdoWrite then call through those pointers and turn
 * negative return codes into exceptions. The callbacks, called by the driver, copy each PDO or
 * emergency into a managed object, queue it under a lock and set an event for the receiving side.
 * Free undoes Connect and then Load.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Threading;

namespace Ellalin.Metrology.Can.IxdaRio.Interop
{


    public unsafe partial class IxdaRioInterface
    {

        /// <summary>
        /// Like LoadLibrary, a name without a path is looked for first in the application's
        /// directory. All 24 entry points are resolved and checked before the native callbacks are
        /// registered.
        /// </summary>
        [SecurityPermission(SecurityAction.LinkDemand, UnmanagedCode=true)]
        public void Load(string dllName)
        {
            if (this.isDisposed)
            {
                throw new ObjectDisposedException(this.GetType().FullName);
            }
            // The application's base directory is tried first; when no file is there, the bare
            // name goes to LoadLibrary, which applies its own search order.
            string fileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, dllName);
            if (!File.Exists(fileName))
            {
                fileName = dllName;
            }
            this.hIxdaRioModule = NativeModule.LoadLibrary(fileName);
            // A null handle means the library could not be loaded; the text from
            // NativeModule.GetLastError is added to the message.
            if (this.hIxdaRioModule == null)
            {
                throw new DllNotFoundException(String.Format("Unable to load DLL {0}: {1}", dllName, NativeModule.GetLastError()));
            }
            HINSTANCE__* module = this.hIxdaRioModule;
            // A missing export gives a null pointer, and the casts do not check it, so nothing may
            // be called through these until validation below has passed.
            IxdaRioInterface.lpfconnect = (delegate* unmanaged[Cdecl]<uint, int, int>)NativeModule.GetProcAddress(module, "CAN_Connect");
            IxdaRioInterface.lpfdisconnect = (delegate* unmanaged[Cdecl]<int>)NativeModule.GetProcAddress(module, "CAN_Disconnect");
            IxdaRioInterface.lpfenumeratebridges = NativeModule.GetProcAddress(module, "CAN_EnumerateBridges");
            IxdaRioInterface.lpfsettcptimeout = NativeModule.GetProcAddress(module, "CAN_SetTCPTimeout");
            IxdaRioInterface.lpfgetfirmwareversion = NativeModule.GetProcAddress(module, "CAN_GetFirmwareVersion");
            IxdaRioInterface.lpfgetbridgeconfiguration = NativeModule.GetProcAddress(module, "CAN_GetBridgeConfiguration");
            IxdaRioInterface.lpfsetbridgeconfiguration = NativeModule.GetProcAddress(module, "CAN_SetBridgeConfiguration");
            IxdaRioInterface.lpfresetbridge = NativeModule.GetProcAddress(module, "CAN_ResetBridge");
            IxdaRioInterface.lpfsetipaddress = NativeModule.GetProcAddress(module, "CAN_SetIPAddress");
            IxdaRioInterface.lpfgetlastbridgeerror = NativeModule.GetProcAddress(module, "CAN_GetLastBridgeError");
            IxdaRioInterface.lpfgetbridgeresetcode = NativeModule.GetProcAddress(module, "CAN_GetBridgeResetCode");
            IxdaRioInterface.lpftransmitpdo = NativeModule.GetProcAddress(module, "CAN_TransmitPDO");
            IxdaRioInterface.lpfrequestpdo = NativeModule.GetProcAddress(module, "CAN_RequestPDO");
            IxdaRioInterface.lpfregisterpdo = NativeModule.GetProcAddress(module, "CAN_RegisterPDO");
            IxdaRioInterface.lpfunregisterpdos = NativeModule.GetProcAddress(module, "CAN_UnregisterPDOs");
            IxdaRioInterface.lpfsetpdobuffersize = NativeModule.GetProcAddress(module, "CAN_SetPDOBufferSize");
            IxdaRioInterface.lpfgetpdo = (delegate* unmanaged[Cdecl]<int, CAN_PDO*, int>)NativeModule.GetProcAddress(module, "CAN_GetPDO");
            IxdaRioInterface.lpfsdoread = (delegate* unmanaged[Cdecl]<byte, ushort, byte, byte*, int, CAN_SDORESULT*, int>)NativeModule.GetProcAddress(module, "CAN_SDORead");
            IxdaRioInterface.lpfsdowrite = (delegate* unmanaged[Cdecl]<byte, ushort, byte, byte*, int, CAN_SDORESULT*, int>)NativeModule.GetProcAddress(module, "CAN_SDOWrite");
            IxdaRioInterface.lpfenumeratenodes = NativeModule.GetProcAddress(module, "CAN_EnumerateNodes");
            IxdaRioInterface.lpffindnode = NativeModule.GetProcAddress(module, "CAN_FindNode");
            IxdaRioInterface.lpfsetnodestate = NativeModule.GetProcAddress(module, "CAN_SetNodeState");
            IxdaRioInterface.lpfgetnodestate = NativeModule.GetProcAddress(module, "CAN_GetNodeState");
            IxdaRioInterface.lpfregisterevents = (delegate* unmanaged[Cdecl]<IntPtr, IntPtr, int>)NativeModule.GetProcAddress(module, "CAN_RegisterEvents");
            // This runs before any call through the pointers. With a library that lacks the
            // exports, the tests expect an EntryPointNotFoundException naming CAN_Connect, with
            // IsLoaded still false.
            this.ValidateFunctionPointers();
            // fileName is the bare name when no file was found in the base directory, so the
            // version is read only if that name exists relative to the current directory;
            // otherwise dllVersion is left as it was.
            if (File.Exists(fileName))
            {
                this.dllVersion = FileVersionInfo.GetVersionInfo(Path.GetFullPath(fileName));
            }
            // Converting a delegate to a function pointer does not keep the delegate alive. The
            // delegate fields of this instance must stay reachable for as long as the driver may
            // call back.
            int retVal = IxdaRioInterface.lpfregisterevents(Marshal.GetFunctionPointerForDelegate(this.apiPdoReceived), Marshal.GetFunctionPointerForDelegate(this.apiEmcyReceived));
            if (retVal < 0)
            {
                throw NewIxdaRioException("CAN_RegisterEvents", retVal);
            }
            // This is set last, so a failure anywhere above leaves IsLoaded false.
            this.isLoaded = true;
        }

        /// <summary>
        /// Disconnects first when this instance opened the connection, then releases the module.
        /// </summary>
        public void Free()
        {
            // A connection taken with reuseConnection true was opened by another instance, so only
            // the instance that opened it disconnects.
            if (this.isConnected && !this.reusingConnection)
            {
                IxdaRioInterface.lpfdisconnect();
            }
            this.isConnected = false;
            // This comes after the disconnect, which calls into this module. Releasing the module
            // first would leave lpfdisconnect pointing at unloaded code. Clearing the handle makes
            // a second Free skip the release.
            if (this.hIxdaRioModule != null)
            {
                NativeModule.FreeLibrary(this.hIxdaRioModule);
                this.hIxdaRioModule = null;
            }
            this.isLoaded = false;
        }

        public void Connect(IxdaRioBridgeAddress address, [MarshalAs(UnmanagedType.U1)] bool reuseConnection)
        {
            // The check is on isLoaded, so Connect before Load, or after a Load that did not
            // finish, throws an InvalidOperationException.
            if (!this.isLoaded)
            {
                throw this.NewInvalidDllHandleInvalidOpException("Connect");
            }
            // The flag goes over as 1 or 0. With 0 while a connection is open, the tests expect
            // code -3. Both state fields change only after success.
            int retVal = IxdaRioInterface.lpfconnect(address.Address, reuseConnection ? 1 : 0);
            if (retVal < 0)
            {
                throw NewIxdaRioException("CAN_Connect", retVal);
            }
            this.isConnected = true;
            this.reusingConnection = reuseConnection;
        }

        public int SdoRead(byte nodeId, ushort index, byte subIndex, byte[] data)
        {
            // The whole array is offered. For example, 5 bytes read into an 8-byte array return 5
            // and leave the last three bytes as they were.
            return this.SdoTransfer(false, nodeId, index, subIndex, data, data.Length);
        }

        public void SdoWrite(byte nodeId, ushort index, byte subIndex, byte[] data, int size)
        {
            // Only size goes to the driver as the length, so size may be smaller than the array.
            this.SdoTransfer(true, nodeId, index, subIndex, data, size);
        }

        /// <summary>
        /// A failed try is tried again up to SdoRetryCount times, each retry logged; the last
        /// failure goes to the caller. Returns the number of bytes moved.
        /// </summary>
        private int SdoTransfer(bool write, byte nodeId, ushort index, byte subIndex, byte[] data, int size)
        {
            if (this.isDisposed)
            {
                throw new ObjectDisposedException(this.GetType().FullName);
            }
            if (!this.isLoaded)
            {
                throw this.NewInvalidDllHandleInvalidOpException(write ? "SdoWrite" : "SdoRead");
            }
            // One path serves both directions: write picks the driver function, the timer and the
            // wording of the log lines.
            string sdoType = write ? "write" : "read";
            string function = write ? "CAN_SDOWrite" : "CAN_SDORead";
            Stopwatch timer = write ? this.sdoWriteTimer : this.sdoReadTimer;
            int retryCount = 0;
            while (true)
            {
                try
                {
                    CAN_SDORESULT result;
                    int retVal;
                    // Restart zeroes the timer on each attempt, so the logged time covers only the
                    // final, successful call.
                    timer.Restart();
                    // fixed pins the array during the native call; a null or empty array gives a
                    // null pointer.
                    fixed (byte* buffer = data)
                    {
                        retVal = write ? IxdaRioInterface.lpfsdowrite(nodeId, index, subIndex, buffer, size, &result) : IxdaRioInterface.lpfsdoread(nodeId, index, subIndex, buffer, size, &result);
                    }
                    timer.Stop();
                    // A negative return is a driver failure, kept apart from a node abort, which
                    // is read from the result below.
                    if (retVal < 0)
                    {
                        throw NewIxdaRioException(function, retVal);
                    }
                    // wResultCode, dwAbortCode and dwSize, in that order.
                    int* resultFields = (int*)&result;
                    // Any non-zero result code counts as an abort. The abort code travels in the
                    // exception, for example 0x06020000 in the SDO tests.
                    if (resultFields[0] != 0)
                    {
                        throw new IxdaRioInteropSdoException(String.Format("IxdaRioInterface->{0}: node {1} aborted the transfer", function, nodeId), new IxdaRioSdoResult(resultFields[0], (uint)resultFields[1]));
                    }
                    if (log.IsDebugEnabled)
                    {
                        // Only the first resultFields[2] bytes are formatted. The tests expect the
                        // bytes 0x34, 0x12 to show as (UInt32):1234, that is, read least
                        // significant byte first.
                        log.Debug(String.Format(CultureInfo.InvariantCulture, "SDO {0} node {1}, index 0x{2:X4}, sub-index {3}: {4} ms{5}", sdoType, nodeId, index, subIndex, timer.ElapsedMilliseconds, ConvertSdoDataToString(data, resultFields[2])));
                    }
                    return resultFields[2];
                }
                catch (Exception exception) when (retryCount < this.sdoRetryCount)
                {
                    retryCount++;
                    LogSdoRetry(exception, sdoType, retryCount);
                }
            }
        }

        /// <summary>
        /// Producer side of PdoReceiveEventHandler: enqueue and Set under pdoSyncObject.
        /// </summary>
        private void ApiPdoReceiveEvent(int pdoNum, int overRun)
        {
            CAN_PDO pdo;
            // The PDO in the announced slot is fetched into a struct on this stack frame;
            // IxdaRioPdo copies from it before the frame goes.
            int retVal = IxdaRioInterface.lpfgetpdo(pdoNum, &pdo);
            if (retVal < 0)
            {
                throw NewIxdaRioException("CAN_GetPDO", retVal);
            }
            // overRun arrives as an int; any non-zero value becomes true.
            IxdaRioPdo ixdaRioPdo = new IxdaRioPdo(pdoNum, &pdo, overRun != 0);
            // Enqueue and Set happen as one step under pdoSyncObject, so anyone holding that lock
            // sees the queue and the event agree.
            Monitor.Enter(this.pdoSyncObject);
            this.syncPdoQueue.Enqueue(ixdaRioPdo);
            this.pdoManualEvent.Set();
            Monitor.Exit(this.pdoSyncObject);
        }

        private void ApiEmergencyErrorEvent(int errorType, int bridgeError, CAN_EMCYMSG emcyMsg, byte nodeId)
        {
            // The driver passes the message by value, so &emcyMsg points at this call's own copy;
            // the constructor copies it before the method returns.
            IxdaRioEmergency emergency = new IxdaRioEmergency(errorType, bridgeError, &emcyMsg, nodeId);
            Monitor.Enter(this.emcySyncObject);
            this.syncEmcyQueue.Enqueue(emergency);
            this.emcyManualEvent.Set();
            Monitor.Exit(this.emcySyncObject);
        }

        static void ValidateFunctionPointer(void* functionPointer, string function)
        {
            // A null pointer means GetProcAddress found no export by that name; the exception
            // names the function.
            if (functionPointer == null)
            {
                throw NewEntryPointNotFoundException(function, null);
            }
        }


        /// <summary>
        /// The entry points are static and set by each Load, so all instances call through the
        /// module loaded most recently.
        /// </summary>
        private static delegate* unmanaged[Cdecl]<uint, int, int> lpfconnect;

        private static delegate* unmanaged[Cdecl]<int> lpfdisconnect;

        /// <summary>
        /// These are held as plain pointers; Load only resolves them and checks that they exist.
        /// </summary>
        private static void* lpfenumeratebridges;

        private static void* lpfsettcptimeout;

        private static void* lpfgetfirmwareversion;

        private static void* lpfgetbridgeconfiguration;

        private static void* lpfsetbridgeconfiguration;

        private static void* lpfresetbridge;

        private static void* lpfsetipaddress;

        private static void* lpfgetlastbridgeerror;

        private static void* lpfgetbridgeresetcode;

        private static void* lpftransmitpdo;

        private static void* lpfrequestpdo;

        private static void* lpfregisterpdo;

        private static void* lpfunregisterpdos;

        private static void* lpfsetpdobuffersize;

        private static delegate* unmanaged[Cdecl]<int, CAN_PDO*, int> lpfgetpdo;

        private static delegate* unmanaged[Cdecl]<byte, ushort, byte, byte*, int, CAN_SDORESULT*, int> lpfsdoread;

        private static delegate* unmanaged[Cdecl]<byte, ushort, byte, byte*, int, CAN_SDORESULT*, int> lpfsdowrite;

        private static void* lpfenumeratenodes;

        private static void* lpffindnode;

        private static void* lpfsetnodestate;

        private static void* lpfgetnodestate;

        private static delegate* unmanaged[Cdecl]<IntPtr, IntPtr, int> lpfregisterevents;
    }
}
