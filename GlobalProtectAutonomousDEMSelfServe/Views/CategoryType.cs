/*
 * Three categories: Device is explicitly zero, so WiFi is one and Internet is two.
 */
namespace GlobalProtectAutonomousDEMSelfServe.Views
{
    public enum CategoryType
    {
        Device = 0,
        WiFi,
        Internet,
    }
}
