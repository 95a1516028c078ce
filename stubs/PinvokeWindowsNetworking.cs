// Stand-in for the Windows network share helper (PinvokeWindowsNetworking): on this machine a share
// is a folder that is already mounted, so connecting only checks that the folder exists.
using System.IO;

namespace inPICountService
{
    public static class PinvokeWindowsNetworking
    {
        /// <summary>Returns null when the folder can be reached, else the error text.</summary>
        public static string connectToRemote(string remoteUNC)
        {
            return Directory.Exists(remoteUNC) ? null : "The network path was not found: " + remoteUNC;
        }

        /// <summary>A mounted folder stays mounted; there is nothing to release.</summary>
        public static string disconnectRemote(string remoteUNC)
        {
            return null;
        }
    }
}
