/*
 * SealedKind is byte-backed, so Data is 0, Catalog 1 and Record 2.
 */
namespace NasSync.Core.Bastion;

public enum SealedKind : byte { Data, Catalog, Record }
