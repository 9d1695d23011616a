namespace FwUtils {
 public class NxeFileInfo {
  public string path;
  /// <summary>
  /// The transmitter type the file is for (see FirmwareCreator.GetNxePath), written as the Type of
  /// its Nxe entry.
  /// </summary>
  public int ver;
 }
}
