using System;

namespace obdanor.addin.Services
{
    // Single source of truth for the addin's service credential.
    internal static class ObdaNorBuildConfig
    {
        /// <summary>
        /// A compile-time constant, so it is baked into the assembly and a change takes effect only
        /// on rebuild.
        /// </summary>
        internal const string ApiKey = "YOUR_API_KEY";
    }
}
