/*
 * Rhino user data holding one timestamp, LastGeometryChange, saved with the document as JSON of
 * the whole object inside a one-entry dictionary keyed by the class name. Read restores only that
 * timestamp, and Clone copies it into a new instance.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using Rhino.Collections;
using Rhino.DocObjects.Custom;
using Rhino.FileIO;

namespace FennoNex
{
  /// <summary>
  /// Rhino identifies this user data type by this Guid when reading files back.
  /// </summary>
  [Guid("FF262474-1F2B-45F8-B203-2C671CBEF64D")]
  public class TrebleUserData : UserData
  {
    public override string Description => "User data for simulation";

    public override bool ShouldWrite => true;

    public DateTime LastGeometryChange { get; set; }

    protected override bool Read(BinaryArchiveReader archive)
    {
      ArchivableDictionary dictionary = archive.ReadDictionary();
      if (dictionary.ContainsKey(nameof(TrebleUserData)))
      {
        var stored = JsonSerializer.Deserialize<TrebleUserData>((string)dictionary[nameof(TrebleUserData)]);
        if (stored != null)
          LastGeometryChange = stored.LastGeometryChange;
      }
      // A missing key leaves the timestamp at its default value and still reports success.
      return true; // Return true to indicate successful read.
    }

    protected override bool Write(BinaryArchiveWriter archive)
    {
      ArchivableDictionary dictionary = new ArchivableDictionary(1, nameof(TrebleUserData));
      var json = JsonSerializer.Serialize(this);
      dictionary.Set(nameof(TrebleUserData), json);
      archive.WriteDictionary(dictionary);
      return true; // Return true to indicate successful write.
    }

    internal TrebleUserData Clone()
    {
      return new TrebleUserData
      {
        LastGeometryChange = LastGeometryChange
      };
    }
  }
}
