/*
 * Transport kinds a port reports through its PortType property.
 */
namespace briveDor.Connectivity
{
    public enum PortType
    {
        USB,
        BLUETOOTH
    }
}
