/*
 * ResolveFix offers Download or Again; Download is the zero default.
 */
namespace NasSync.Core.Status;

public enum ResolveFix { Download, Again }
