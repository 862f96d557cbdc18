using System;
using System.Data.Common;

namespace VeltaNex.Data.VeltaNexClient
{
    /// <summary>
    /// An error of the driver or of the broker, with its error code.
    /// </summary>
    public sealed class VeltaNexException : DbException
    {
        public VeltaNexException(string message) : base(message) { }

        public VeltaNexException(int code, string message) : base(message)
        {
            ErrorCode = code;
        }

        public VeltaNexException(int code, string message, int indicator) : this(code, message)
        {
            Indicator = indicator;
        }

        public VeltaNexException(int code, string message, Exception inner) : base(message, inner)
        {
            ErrorCode = code;
        }

        public VeltaNexException(VeltaNexErrorCode code) : this((int)code, MessageFor((int)code)) { }

        public VeltaNexException(VeltaNexErrorCode code, Exception inner)
            : this((int)code, MessageFor((int)code) + (inner == null ? string.Empty : ": " + inner.Message), inner) { }

        public override int ErrorCode { get; }

        /// <summary>The broker's error indicator (CAS or DBMS error), 0 for the driver's own errors.</summary>
        public int Indicator { get; }

        /// <summary>
        /// True when the request was sent before the connection failed, so it may have run on the
        /// server and must not be sent again.
        /// </summary>
        public bool RequestMayHaveRun { get; internal set; }

        /// <summary>True for the network failures of the connection.</summary>
        public bool IsCommunicationError
        {
            get
            {
                switch ((VeltaNexErrorCode)ErrorCode)
                {
                    case VeltaNexErrorCode.ER_COMMUNICATION:
                    case VeltaNexErrorCode.ER_CONNECTION:
                    case VeltaNexErrorCode.ER_TIMEOUT:
                    case VeltaNexErrorCode.ER_CONNECTION_TIMEOUT:
                        return true;
                    default:
                        return false;
                }
            }
        }

        /// <summary>The driver's text for one of its own codes; null for any other code.</summary>
        public static string MessageFor(int code)
        {
            switch ((VeltaNexErrorCode)code)
            {
                case VeltaNexErrorCode.ER_IS_CLOSED: return "The connection is closed";
                case VeltaNexErrorCode.ER_ILLEGAL_DATA_SIZE: return "Illegal data size in the broker's answer";
                case VeltaNexErrorCode.ER_COMMUNICATION: return "Communication error with the broker";
                case VeltaNexErrorCode.ER_TYPE_CONVERSION: return "The value can't be converted to the requested type";
                case VeltaNexErrorCode.ER_NOT_SUPPORTED_PROTOCOL: return "The broker's protocol version is not supported";
                case VeltaNexErrorCode.ER_NOT_BIND: return Messages.Get(MsgId.NotAllParametersAreBound);
                case VeltaNexErrorCode.ER_ILLEGAL_TIMESTAMP: return "A zero date has no DateTime value";
                case VeltaNexErrorCode.ER_SSL_HANDSHAKE: return "The SSL handshake with the broker failed";
                case VeltaNexErrorCode.ER_CONNECTION: return Messages.Get(MsgId.ConnectFailed);
                case VeltaNexErrorCode.ER_TIMEOUT: return "The request timed out";
                case VeltaNexErrorCode.ER_CONNECTION_TIMEOUT: return "The connection to the broker timed out";
                case VeltaNexErrorCode.CAS_ER_SRV_HANDLE: return "The statement's server handle is no longer valid";
                case VeltaNexErrorCode.CAS_ER_QUERY_CANCEL: return "The query could not be cancelled";
                default: return null;
            }
        }
    }
}
