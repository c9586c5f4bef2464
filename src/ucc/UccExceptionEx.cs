/*
 * Wraps a UccException in a real Exception so it can be thrown, handing the wrapped object back
 * unchanged through the UccException property.
 */
using System;

namespace com.siemens.symphonia.ucc
{
    public class UccExceptionEx : Exception
    {
        private UccException uccException;

        /// <summary>
        /// The base Exception message stays at its default; the detail lives in the wrapped object.
        /// </summary>
        public UccExceptionEx(UccException uccException)
        {
            this.uccException = uccException;
        }

        public UccException UccException
        {
            get
            {
                return uccException;
            }
        }
    }
}
