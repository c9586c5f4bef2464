/*
 * Holds the connector's build revision string in a public static field that can be reassigned.
 */
namespace com.siemens.symphonia.ucma
{
    public class UcmaConnectorBuildInfo
    {
        public static string buildRevision = "90.01.0001";

        public UcmaConnectorBuildInfo()
        {
           
        }
    }
}
