using System.Diagnostics;
using System.Reflection;
using System.Threading.Tasks;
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
   // Output is read while waiting, so the child cannot stall on a full pipe.
   // Process.Start may return null, in which case null is returned.
   Task<string> output = p?.StandardOutput.ReadToEndAsync();
   // If the child is still running, or its output still open, after 30 s the method returns null
   // and leaves it running.
   bool done = p != null && p.WaitForExit(waitExitMilliseconds) && output.Wait(waitExitMilliseconds);
   p?.Dispose();
   return done ? output.Result : null;
  }
 }
}
