// Stand-in for AMS.Profile.Registry, an outside profile library that no package registry serves.
// Only the members FormMain calls: a section is a sub-key of the given key, an entry a value.
using Microsoft.Win32;

namespace AMS.Profile
{
    public class Registry
    {
        private RegistryKey m_rootKey;
        private string m_szSubKeyName;

        public Registry(RegistryKey rootKey, string subKeyName)
        {
            m_rootKey = rootKey;
            m_szSubKeyName = subKeyName;
        }

        public bool HasSection(string section)
        {
            using (RegistryKey key = m_rootKey.OpenSubKey(m_szSubKeyName + "\\" + section))
                return key != null;
        }

        public bool HasEntry(string section, string entry)
        {
            return GetValue(section, entry) != null;
        }

        public object GetValue(string section, string entry)
        {
            using (RegistryKey key = m_rootKey.OpenSubKey(m_szSubKeyName + "\\" + section))
                return (key == null) ? null : key.GetValue(entry);
        }

        public void SetValue(string section, string entry, object value)
        {
            using (RegistryKey key = m_rootKey.CreateSubKey(m_szSubKeyName + "\\" + section))
                key.SetValue(entry, value);
        }
    }
}
