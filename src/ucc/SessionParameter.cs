using System;

namespace com.siemens.symphonia.ucc
{
    /// <summary>
    /// One named value given to SessionOpen.
    /// </summary>
    public class SessionParameter
    {
        public String Name;
        public String Value;

        public override String ToString()
        {
            return Name + "=" + Value;
        }
    }
}
