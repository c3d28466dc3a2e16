// Stand-in for PABCSystem, the runtime unit of PascalABC.NET, which no package registry serves.
// Only the members that Config calls; it is compiled into Config.exe.
using System;
using System.IO;

namespace PABCSystem
{
  public static class PABCSystem
  {
    public static int Max(int a, int b) => Math.Max(a, b);

    public static long Min(long a, long b) => Math.Min(a, b);

    // The embedded resource of that name in the program (Config.exe)
    public static Stream GetResourceStream(string name) => typeof(PABCSystem).Assembly.GetManifestResourceStream(name);

    // Ends the program
    public static void Halt() => Environment.Exit(0);
  }
}
