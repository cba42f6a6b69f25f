// Stand-in for the host program's API, with only the members RunJob calls; the host program
// itself is not rebuilt here.
using System;
using System.Collections.Generic;

namespace ABB.Robotics.RobotStudio
{
    /// <summary>
    /// Stand-in for the licence check: no licence server is here, so every request is refused.
    /// </summary>
    public static class LicenseValidator
    {
        public static void Initialize()
        {
        }

        public static IDisposable AcquireLicenseToken(string feature)
        {
            throw new InvalidOperationException("The licence server refused a licence for " + feature + ".");
        }
    }

    /// <summary>
    /// Stand-in for the host engine's start-up and shutdown; both do nothing.
    /// </summary>
    public static class RobotStudioAPI
    {
        public static void Initialize(string dataDir)
        {
        }

        public static void Shutdown()
        {
        }
    }

    /// <summary>
    /// Stand-in for the host's options, kept in memory by category and name.
    /// </summary>
    public static class Options
    {
        private static readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public static void SetDefaultValue(string category, string name, object value)
        {
            _values[category + "/" + name] = value;
        }

        public static T GetValue<T>(string category, string name, T defaultValue)
        {
            return _values.TryGetValue(category + "/" + name, out var value) ? (T)value : defaultValue;
        }
    }
}
