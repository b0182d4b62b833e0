/*
 * Holds a name plus an optional display name, which falls back to the name when unset or empty;
 * the class is exposed to COM and marked serializable.
 */
using System;
using System.Runtime.InteropServices;

namespace DocumentumAPI
{
    [ComVisible(true),
    Guid("AC017403-E03E-4df7-9E5C-0CD5B3DB97ED"),
    Serializable()]
    public class NameSet
    {
        private string m_dispName;
        public string Name
        {
            get;
            set;
        }
        public string DisplayName
        {
            get 
            {
                if (m_dispName != null &&
                   !m_dispName.Equals(string.Empty))
                    return m_dispName;
                else
                    return this.Name;
            }
            set
            {
                // A display name equal to Name is stored as empty, so the getter keeps following
                // Name if Name changes later.
                if (Equals(value, this.Name))
                {
                    m_dispName = string.Empty;
                }
                else
                {
                    m_dispName = value;
                }
            }
        }
        public NameSet()
        {
        }
        public NameSet(NameSet nameSet)
        {
            // Name is set before DisplayName because the setter compares against it.
            this.Name = nameSet.Name;
            this.DisplayName = nameSet.DisplayName;
        }
        public NameSet(string name, string dispName)
        {
            this.Name = name;
            this.DisplayName = dispName;
        }
        public NameSet(string name)
        {
            this.Name = name;
        }
    }
}
