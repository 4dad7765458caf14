/*
 * Wraps the SSH library's SFTP and SSH exceptions in a single agent exception type. Each message
 * gets a readable suffix built from the library's numeric error code. Zero means no code, and the
 * message is then kept unchanged. Codes outside the tables still get a generic suffix carrying the
 * number. The remaining constructors are the standard exception set, including the serialization
 * one used with [Serializable].
 */
using System;
using System.Runtime.Serialization;
using sshNet = Privobex.Ssh;

namespace Privobex.BuildMaster.Extensibility.Agents.Ssh
{
    [Serializable]
    internal class SshAgentException : Exception
    {
        public SshAgentException()
        {
        }

        /// <summary>
        /// Keeps the library exception as the inner exception so its stack and code remain
        /// available.
        /// </summary>
        public SshAgentException(sshNet::SftpException ex)
            : base(GetMessage(ex), ex)
        {
        }
        /// <summary>
        /// For example, an SftpException with message "open failed" and code 2 yields "open failed
        /// (SFTP error 2: NO_SUCH_FILE)".
        /// </summary>
        private static string GetMessage(sshNet::SftpException ex)
        {
            if (ex.SftpErrorCode == 0)
                return ex.Message;

            return ex.Message + " " + GetSftpErrorText(ex.SftpErrorCode);
        }

        /// <summary>
        /// Same wrapping as the SFTP overload, using the SSH error code table instead.
        /// </summary>
        public SshAgentException(sshNet::SshException ex)
            : base(GetMessage(ex), ex)
        {
        }
        /// <summary>
        /// SSH codes in the table are negative. For example, code -18 appends "(SSH error -18:
        /// AUTHENTICATION_FAILED)".
        /// </summary>
        private static string GetMessage(sshNet::SshException ex)
        {
            if (ex.SshErrorCode == 0)
                return ex.Message;

            return ex.Message + " " + GetSshErrorText(ex.SshErrorCode);
        }

        public SshAgentException(string message)
            : base(message)
        {
        }

        public SshAgentException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Lets the exception be rebuilt from serialized data, matching the [Serializable]
        /// attribute.
        /// </summary>
        protected SshAgentException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        /// <summary>
        /// Only codes 1 through 21 have names. Any other non-zero code, such as 99, yields "(SFTP
        /// error 99)".
        /// </summary>
        private static string GetSftpErrorText(int errorCode)
        {
            switch (errorCode)
            {
                case 1: return "(SFTP error 1: EOF)";
                case 2: return "(SFTP error 2: NO_SUCH_FILE)";
                case 3: return "(SFTP error 3: PERMISSION_DENIED)";
                case 4: return "(SFTP error 4: FAILURE)";
                case 5: return "(SFTP error 5: BAD_MESSAGE)";
                case 6: return "(SFTP error 6: NO_CONNECTION)";
                case 7: return "(SFTP error 7: CONNECTION_LOST)";
                case 8: return "(SFTP error 8: OP_UNSUPPORTED)";
                case 9: return "(SFTP error 9: INVALID_HANDLE)";
                case 10: return "(SFTP error 10: NO_SUCH_PATH)";
                case 11: return "(SFTP error 11: FILE_ALREADY_EXISTS)";
                case 12: return "(SFTP error 12: WRITE_PROTECT)";
                case 13: return "(SFTP error 13: NO_MEDIA)";
                case 14: return "(SFTP error 14: NO_SPACE_ON_FILESYSTEM)";
                case 15: return "(SFTP error 15: QUOTA_EXCEEDED)";
                case 16: return "(SFTP error 16: UNKNOWN_PRINCIPAL)";
                case 17: return "(SFTP error 17: LOCK_CONFLICT)";
                case 18: return "(SFTP error 18: DIR_NOT_EMPTY)";
                case 19: return "(SFTP error 19: NOT_A_DIRECTORY)";
                case 20: return "(SFTP error 20: INVALID_FILENAME)";
                case 21: return "(SFTP error 21: LINK_LOOP)";
                default:
                return $"(SFTP error {errorCode})";
            }
        }

        /// <summary>
        /// Only codes -1 through -47 have names. Any other non-zero code, positive or negative,
        /// such as -50, yields "(SSH error -50)".
        /// </summary>
        private static string GetSshErrorText(int errorCode)
        {
            switch (errorCode)
            {
                case -1: return "(SSH error -1: SOCKET_NONE)";
                case -2: return "(SSH error -2: BANNER_RECV)";
                case -3: return "(SSH error -3: BANNER_SEND)";
                case -4: return "(SSH error -4: INVALID_MAC)";
                case -5: return "(SSH error -5: KEX_FAILURE)";
                case -6: return "(SSH error -6: ALLOC)";
                case -7: return "(SSH error -7: SOCKET_SEND)";
                case -8: return "(SSH error -8: KEY_EXCHANGE_FAILURE)";
                case -9: return "(SSH error -9: TIMEOUT)";
                case -10: return "(SSH error -10: HOSTKEY_INIT)";
                case -11: return "(SSH error -11: HOSTKEY_SIGN)";
                case -12: return "(SSH error -12: DECRYPT)";
                case -13: return "(SSH error -13: SOCKET_DISCONNECT)";
                case -14: return "(SSH error -14: PROTO)";
                case -15: return "(SSH error -15: PASSWORD_EXPIRED)";
                case -16: return "(SSH error -16: FILE)";
                case -17: return "(SSH error -17: METHOD_NONE)";
                case -18: return "(SSH error -18: AUTHENTICATION_FAILED)";
                case -19: return "(SSH error -19: PUBLICKEY_UNVERIFIED)";
                case -20: return "(SSH error -20: CHANNEL_OUTOFORDER)";
                case -21: return "(SSH error -21: CHANNEL_FAILURE)";
                case -22: return "(SSH error -22: CHANNEL_REQUEST_DENIED)";
                case -23: return "(SSH error -23: CHANNEL_UNKNOWN)";
                case -24: return "(SSH error -24: CHANNEL_WINDOW_EXCEEDED)";
                case -25: return "(SSH error -25: CHANNEL_PACKET_EXCEEDED)";
                case -26: return "(SSH error -26: CHANNEL_CLOSED)";
                case -27: return "(SSH error -27: CHANNEL_EOF_SENT)";
                case -28: return "(SSH error -28: SCP_PROTOCOL)";
                case -29: return "(SSH error -29: ZLIB)";
                case -30: return "(SSH error -30: SOCKET_TIMEOUT)";
                case -31: return "(SSH error -31: SFTP_PROTOCOL)";
                case -32: return "(SSH error -32: REQUEST_DENIED)";
                case -33: return "(SSH error -33: METHOD_NOT_SUPPORTED)";
                case -34: return "(SSH error -34: INVAL)";
                case -35: return "(SSH error -35: INVALID_POLL_TYPE)";
                case -36: return "(SSH error -36: PUBLICKEY_PROTOCOL)";
                case -37: return "(SSH error -37: EAGAIN)";
                case -38: return "(SSH error -38: BUFFER_TOO_SMALL)";
                case -39: return "(SSH error -39: BAD_USE)";
                case -40: return "(SSH error -40: COMPRESS)";
                case -41: return "(SSH error -41: OUT_OF_BOUNDARY)";
                case -42: return "(SSH error -42: AGENT_PROTOCOL)";
                case -43: return "(SSH error -43: SOCKET_RECV)";
                case -44: return "(SSH error -44: ENCRYPT)";
                case -45: return "(SSH error -45: BAD_SOCKET)";
                case -46: return "(SSH error -46: KNOWN_HOSTS)";
                case -47: return "(SSH error -47: CHANNEL_WINDOW_FULL)";
                default:
                return $"(SSH error {errorCode})";
            }
        }
    }
}
