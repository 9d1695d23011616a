/*
 * Describes a device's firmware set. The base class keeps type, subtype, description and its own
 * copy of the hex files keyed by integer. The extended class adds the device name, the NXE path,
 * RIPE file paths keyed by chip and custom frequency fragment files keyed by custom code. The two
 * internal setters rebuild those maps from scratch, logging and skipping duplicate keys so the
 * first entry for each key wins.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using log4net;

namespace FwUtils {
 public class FwDeviceInfo {
  readonly Dictionary<int, HexFileInfo> hexFiles;

  public ReadOnlyDictionary<int, HexFileInfo> HexFiles {
   get {
    // A fresh read-only wrapper is built on each call, so callers cannot add or remove entries.
    return new ReadOnlyDictionary<int, HexFileInfo>(hexFiles);
   }
  }

  public int Type { get; }
  public int SubType { get; }
  public string CustomDescription { get; }

  public FwDeviceInfo(int type, int subType, string desc, IDictionary<int, HexFileInfo> files) {
   Type = type;
   SubType = subType;
   CustomDescription = desc;
   hexFiles = new Dictionary<int, HexFileInfo>();
   // Copying the entries keeps later changes to the caller's dictionary out of this object.
   foreach(KeyValuePair<int, HexFileInfo> file in files) {
    hexFiles.Add(file.Key, file.Value);
   }
  }
 }

 public class FwDeviceInfoExt : FwDeviceInfo {
  static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

  private Dictionary<string, string> ripeFiles;
  private Dictionary<string, CustomFreqFragmentFileInfo> customFreqFragmentFileInfos;

  public string DevName { get; }
  public string NxeFile { get; internal set; }

  public ReadOnlyDictionary<string, string> RipeFiles {
   get {
    // Returns a wrapped copy, so each call yields a separate snapshot.
    return new ReadOnlyDictionary<string, string>(
      ripeFiles.ToDictionary(item => item.Key, item => item.Value));
   }
  }

  public ICollection<CustomFreqFragmentFileInfo> CustomFreqFragmentFileInfos {
   get {
    return customFreqFragmentFileInfos?.Values.ToList() ?? new List<CustomFreqFragmentFileInfo>();
   }
  }

  public FwDeviceInfoExt(int type, int subType, string devName, string desc, IDictionary<int, HexFileInfo> files,
    string nxeFile, IEnumerable<RipeFileInfo> ripeFiles, IEnumerable<CustomFreqFragmentFileInfo> customFileInfos)
    : base(type, subType, desc, files){
   // Only ripeFiles is checked up front; a null customFileInfos fails later inside
   // SetCustomFreqFragmentFiles.
   if(ripeFiles == null) {
    throw new System.ArgumentNullException(nameof(ripeFiles));
   }

   DevName = devName;
   NxeFile = nxeFile;
   SetRipeFiles(ripeFiles);
   SetCustomFreqFragmentFiles(customFileInfos);
  }

  internal void SetCustomFreqFragmentFiles(IEnumerable<CustomFreqFragmentFileInfo> customFileInfos) {
   customFreqFragmentFileInfos = new Dictionary<string, CustomFreqFragmentFileInfo>();
   foreach(CustomFreqFragmentFileInfo customFile in customFileInfos) {
    // A repeated custom code is logged and skipped: for entries A then B with the same code, A is
    // kept.
    if(customFreqFragmentFileInfos.ContainsKey(customFile.customcode)) {
     string message = "Повторное добавление файла фрагмента прошивки " +
       $"для кастомкода {customFile.customcode}";
     log.Error(message);
    } else {
     customFreqFragmentFileInfos.Add(customFile.customcode, customFile);
    }
   }
  }

  internal void SetRipeFiles(IEnumerable<RipeFileInfo> ripeFileInfos) {
   ripeFiles = new Dictionary<string, string>();
   foreach(RipeFileInfo ripeFile in ripeFileInfos) {
    if(ripeFiles.ContainsKey(ripeFile.chip)) {
     string message = "Повторное добавление RIPE файла для контроллера " +
       ripeFile.chip;
     log.Error(message);
    } else {
     ripeFiles.Add(ripeFile.chip, ripeFile.path);
    }
   }
  }
 }
}
