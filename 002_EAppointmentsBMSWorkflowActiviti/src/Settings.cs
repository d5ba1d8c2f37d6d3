/*
 * Provides application settings through one lazily created shared instance, which DefaultInstance
 * builds on first access under a lock.
 */
using System.Configuration;

namespace EAppointments.BMS.Workflow.Activities
{
    public class Settings : System.Configuration.ApplicationSettingsBase
    {
        private static Settings defaultInstance;
        public static Settings DefaultInstance
        {
            get
            {
                // The outer check skips locking once the instance exists.
                if (defaultInstance == null)
                {
                    lock (syncObject)
                    {
                        // Rechecked inside the lock because another thread may have created the
                        // instance while this one waited.
                        if (defaultInstance == null)
                        {
                            defaultInstance = new Settings();
                        }
                    }
                }
                return defaultInstance;
            }
        }

        public Settings()
        {
        }

        private static object syncObject = new object();
    }
}
