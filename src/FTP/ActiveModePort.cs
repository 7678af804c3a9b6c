/*
 * Three named options, RandomPort, PortRange and SpecificPort, for choosing an active-mode data
 * port.
 */
namespace Valmebex.Communications.FTP
{
    public enum ActiveModePort
    {
        RandomPort, PortRange, SpecificPort
    }
}
