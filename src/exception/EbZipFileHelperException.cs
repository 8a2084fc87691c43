/*
 * Defines an exception for zip file helper failures that carries a numeric cause, a file name and
 * an arbitrary related object, each exposed through its own getter.
 */
using System;

namespace jp.or.telredor.ebidfw.relay.exception
{
    public class EbZipFileHelperException : Exception
    {
        private readonly object appObject;
        private readonly int causeNumber;
        private readonly string fileName;

        public EbZipFileHelperException()
        {
        }

        /// <summary>
        /// A message-only exception gets cause number 0 and a null file name and object; the
        /// parameterless constructor leaves the same defaults.
        /// </summary>
        public EbZipFileHelperException(string argMessage)
            : this(argMessage, 0, null, null)
        {
        }

        public EbZipFileHelperException(
            string argMessage,
            int argCauseNumber,
            string argFileName,
            object argObject)
            : base(argMessage)
        {
            causeNumber = argCauseNumber;
            fileName = argFileName;
            appObject = argObject;
        }

        public int GetCauseNumber()
        {
            return causeNumber;
        }

        public string GetFileName()
        {
            return fileName;
        }

        public object GetObject()
        {
            return appObject;
        }
    }
}
