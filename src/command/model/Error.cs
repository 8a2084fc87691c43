/*
 * Serializable error message carrying a status and a code; both private fields are marked as data
 * members, so they serialize despite being private. Status starts as STATUS_ERROR and can be
 * changed, for example to STATUS_CANCEL_PIN.
 */
using System;
using System.Runtime.Serialization;

namespace jp.or.telredor.ebidfw.relay.command.model
{
    [DataContract]
    public class Error : WebSocketMessageBase
    {
        [DataMember]
        private String status;
        [DataMember]
        private String code;

        public static readonly String STATUS_ERROR = "error";
        public static readonly String STATUS_CANCEL_PIN = "cancelPin";

        public Error() {
            status = STATUS_ERROR;
        }

        /// <summary>
        /// Chains to the parameterless constructor, so status is already STATUS_ERROR when code is
        /// stored.
        /// </summary>
        public Error(String code) : this()
        {
            this.code = code;
        }

        public String GetStatus()
        {
            return status;
        }

        public void SetStatus(String status)
        {
            this.status = status;
        }

        public String GetCode()
        {
            return code;
        }

        public void SetCode(String code)
        {
            this.code = code;
        }
    }
}
