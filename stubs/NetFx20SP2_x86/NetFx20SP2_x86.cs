// Stand-in for the .NET Framework 2.0 SP2 package (NetFx20SP2_x86.exe), for runs on a machine without
// Windows. It records .NET 2.0 as installed by creating the registry key that /installDotNet2 checks,
// and exits 0.

using Microsoft.Win32;

internal static class NetFx20SP2
{
    private static int Main()
    {
        Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v2.0.50727").Close();
        return 0;
    }
}
