/*
 * Stand-in for the licence web service, which can't be reached from here. It is compiled into the
 * tests only, and it always refuses: every action (activate, validate, deactivate) gets a 403 reply
 * with a reason, so no key is ever activated through it, and the trial and the Basic gate stay in
 * force.
 */
using System.Collections.Generic;
using System.Text.Json.Nodes;
using NasSync.Core.Licensing;

namespace NasSync.Stubs;

/// <summary>
/// A licence server that refuses every request.
/// </summary>
public sealed class RefusingLicenseServer : ILicenseServer
{
    /// <summary>Refuses the action, whatever its fields.</summary>
    public LicenseReply Post(string action, IReadOnlyDictionary<string, string> fields)
    {
        return new LicenseReply(403, new JsonObject
        {
            ["error"] = "NotPermitted",
            ["detail"] = "The license service isn't available here, so it refuses every request.",
        });
    }
}
