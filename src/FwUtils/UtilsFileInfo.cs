/*
 * Plain holders for file paths; the fragment info pairs a path with its custom code and can be
 * copied field by field.
 */
namespace FwUtils {
 public class UtilsFileInfo {
  public string path;
 }

 public class CustomFreqFragmentFileInfo {
  public string path;
  public string customcode;

  public CustomFreqFragmentFileInfo(string path, string customcode) {
   this.path = path;
   this.customcode = customcode;
  }

  public CustomFreqFragmentFileInfo(CustomFreqFragmentFileInfo source) {
   if(source == null) {
    throw new System.ArgumentNullException(nameof(source));
   }
   path = source.path;
   customcode = source.customcode;
  }
 }
}
