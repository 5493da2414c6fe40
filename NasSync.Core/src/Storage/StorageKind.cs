/*
 * StorageKind is Folder, File, Type or Other; Folder is the default.
 */
namespace NasSync.Core.Storage;

 public enum StorageKind { Folder, File, Type, Other }
