/*
 * An event carrying a numeric status code and a description text. Four properties expose fixed
 * codes from 0 to 3.
 */
using System;

using com.siemens.symphonia.ucma;
using com.siemens.symphonia.ucc;

namespace com.siemens.symphonia.ucma
{
    public class UcmaProxyStatusEvent : com.siemens.symphonia.ucc.UccEvent
    {
        

        #region instance attributes
        private int m_status;
        private String m_statusText; // description for the status
        #endregion



        public UcmaProxyStatusEvent()
            : base()
        { }


        /// <summary>
        /// Calls the parameterless base constructor, so no user id is set.
        /// </summary>
        public UcmaProxyStatusEvent(int status) : base()
        {
            this.m_status = status;
        }



        /// <summary>
        /// Each of the four code properties always returns its constant; assignments to them are
        /// ignored.
        /// </summary>
        public int SESSION_REFRESH_EVENT
        {
            get { return 0; }
            set { }
        }


        public int PLATFORM_CONNECTION_LOST_EVENT
        {
            get { return 1; }
            set { }
        }


        public int PLATFORM_RECONNECTED_EVENT
        {
            get { return 2; }
            set { }
        }


        public int SESSION_CLOSED_EVENT
        {
            get { return 3; }
            set { }
        }


        /// <summary>
        /// Status can hold any int; nothing here ties it to the four codes.
        /// </summary>
        public int Status
        {
            set { m_status = value; }
            get { return m_status; }
        }



        public String StatusText
        {
            set { m_statusText = value; }
            get { return m_statusText; }
        }


    }
}
