namespace FwUtils {
 public class NxeFileInfo {
  public string path;
  /// <summary>
  /// Version number that goes with the file at path.
  /// </summary>
  public int ver;
 }
}
