// Stand-in for the cloud host's settings (Microsoft.Azure.CloudConfigurationManager, not served here):
// a setting is read from the environment variable of the same name.
using System;

namespace Microsoft.Azure
{
    public static class CloudConfigurationManager
    {
        public static string GetSetting(string name)
        {
            return Environment.GetEnvironmentVariable(name);
        }
    }
}
