using System.Diagnostics;
using System.Reflection;
using Core.Common;
using log4net;

namespace FwUtils {
 public static class ExternalProgramStart {
  static readonly ILog log = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

  public static string StartOneString(string filename, string argument) {
   const int waitExitMilliseconds = 30000;

   string environmentPath = System.Environment.GetEnvironmentVariable("PATH");
   log.Debug($"environmentPath PATH: {environmentPath}");

   ProcessStartInfo info = new ProcessStartInfo() {
    FileName               = filename,
    Arguments              = argument,
    CreateNoWindow         = true,
    UseShellExecute        = false,
    WindowStyle            = ProcessWindowStyle.Hidden,
    WorkingDirectory       = BaseDirectory.GetPath(),
   };
   info.RedirectStandardOutput = true;
   // With UseShellExecute false, the child gets this block, so PATH is set explicitly to the
   // parent's value.
   info.EnvironmentVariables["PATH"] = environmentPath;
   log.Debug($"Start process \"{info.FileName} {info.Arguments}\" in WorkingDirectory {info.WorkingDirectory}");
   log.Debug($"Start process PATH: {info.EnvironmentVariables["PATH"]}");
   Process p = Process.Start(info);
   // Output is read to the end before waiting, so the child cannot stall on a full pipe.
   // Process.Start may return null, in which case null is returned.
   string output = p?.StandardOutput.ReadToEnd();
   // If the child is still running after 30 s the method returns anyway and leaves it running.
   p?.WaitForExit(waitExitMilliseconds);
   return output;
  }
 }
}
