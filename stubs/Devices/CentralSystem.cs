namespace Devices
{
    // Placeholder until this device's stand-in is written.
    public static class CentralSystem
    {
        public static int Run(string[] args) { throw new System.NotImplementedException(); }
    }
}
