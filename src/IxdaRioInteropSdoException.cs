using System;

namespace Ellalin.Metrology.Can.IxdaRio.Interop
{
    /// <summary>
    /// The node aborted an SDO transfer. It does not derive from IxdaRioInteropException, which
    /// LogSdoRetry tests for first.
    /// </summary>
    public class IxdaRioInteropSdoException : Exception
    {
        public IxdaRioInteropSdoException(string message, IxdaRioSdoResult result) : base(message)
        {
            this.result = result;
        }

        public IxdaRioSdoResult Result
        {
            get
            {
                return this.result;
            }
        }

        private IxdaRioSdoResult result;
    }

    /// <summary>
    /// The result and CANopen abort codes of an SDO transfer.
    /// </summary>
    public class IxdaRioSdoResult
    {
        internal IxdaRioSdoResult(int resultCode, uint abortCode)
        {
            this.resultCode = resultCode;
            this.abortCode = abortCode;
        }

        public int ResultCode
        {
            get
            {
                return this.resultCode;
            }
        }

        public uint AbortCode
        {
            get
            {
                return this.abortCode;
            }
        }

        private int resultCode;

        private uint abortCode;
    }
}
