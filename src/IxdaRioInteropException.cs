using System;

namespace Ellalin.Metrology.Can.IxdaRio.Interop
{
    /// <summary>
    /// A driver function returned a negative code, kept in ErrorCode.
    /// </summary>
    public class IxdaRioInteropException : Exception
    {
        public IxdaRioInteropException(string message, int errorCode) : base(message)
        {
            this.errorCode = errorCode;
        }

        public int ErrorCode
        {
            get
            {
                return this.errorCode;
            }
        }

        private int errorCode;
    }
}
