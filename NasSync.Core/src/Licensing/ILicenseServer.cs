/*
 * Posts one named action with its fields and returns a LicenseReply.
 */
using System.Collections.Generic;

namespace NasSync.Core.Licensing;

// `fields` are the parts of the form, as plain strings.
public interface ILicenseServer
{
    LicenseReply? Post(string action, IReadOnlyDictionary<string, string> fields);
}
