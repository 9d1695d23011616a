/*
 * Holds one hex firmware file's path, date, chip and revision, and gives its fragment length as
 * two hex digits.
 */
using System;

namespace FwUtils {
 public class HexFileInfo {
  public string path;
  public string date;
  public string chip;
  public int revision;
  public byte customCodeFreqFragmentLen;

  public string CustomCodeFreqFragmentLenStr {
   get {
    return BitConverter.ToString(new byte[] { customCodeFreqFragmentLen });
   }
  }
 }
}
