/*
 * OwnRecord's other half: how the record file is opened for a read while the engine may still be
 * appending to it, or a cleanup deleting it.
 */
namespace NasSync.Core.Sync;

public sealed partial class OwnRecord
{
    /// <summary>
    /// The record file for reading, shared with its writer and with a delete. A missing file
    /// throws FileNotFoundException, which Each reads as no record.
    /// </summary>
    private FileStream Opened() =>
        new(File, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1, FileOptions.SequentialScan);
}
