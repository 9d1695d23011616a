/*
 * Pairs a RIPE file path with the chip it belongs to.
 */
namespace FwUtils {
 public class RipeFileInfo {
  public string path;
  public string chip;
 }
}
