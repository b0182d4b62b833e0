using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Documentum.Interop.DFC;

namespace DocumentumAPI
{
    /// <summary>
    /// Describes one repository attribute: its type, flags, default, parent/child links and allowed
    /// values.
    /// </summary>
    [Serializable]
    [ComVisible(true), Guid("9429073C-33A7-42bc-A2E5-761CEDDDB886")]
    public class AttributeInfo
    {
        /// <summary>
        /// Attribute name- internal name.
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Attribute display name
        /// </summary>
        public string DisplayName { get; set; }

        /// <summary>
        /// Value type type
        /// </summary>
        private tagDfValueTypes _type;
        /// <summary>
        /// Stored as the DFC value type and translated on each get and set. Any DFC type not listed
        /// maps to Undefined, and any unlisted AttributeTypes value is stored as DF_UNDEFINED.
        /// </summary>
        public AttributeTypes Type
        {
            get
            {
                switch(_type)
                {
                    case tagDfValueTypes.DF_BOOLEAN:
                        return AttributeTypes.Boolean;
                    case tagDfValueTypes.DF_DOUBLE:
                        return AttributeTypes.Double;
                    case tagDfValueTypes.DF_ID:
                        return AttributeTypes.ID;
                    case tagDfValueTypes.DF_INTEGER:
                        return AttributeTypes.Integer;
                    case tagDfValueTypes.DF_STRING:
                        return AttributeTypes.String;
                    case tagDfValueTypes.DF_TIME:
                        return AttributeTypes.Time;
                    default:
                        return AttributeTypes.Undefined;
                }
            }
            set
            {
                switch (value)
                {
                    case AttributeTypes.Boolean:
                        _type = tagDfValueTypes.DF_BOOLEAN;
                        break;
                    case AttributeTypes.Double:
                        _type = tagDfValueTypes.DF_DOUBLE;
                        break;
                    case AttributeTypes.ID:
                        _type = tagDfValueTypes.DF_ID;
                        break;
                    case AttributeTypes.Integer:
                        _type = tagDfValueTypes.DF_INTEGER;
                        break;
                    case AttributeTypes.String:
                        _type = tagDfValueTypes.DF_STRING;
                        break;
                    case AttributeTypes.Time:
                        _type = tagDfValueTypes.DF_TIME;
                        break;
                    default:
                        _type = tagDfValueTypes.DF_UNDEFINED;
                        break;
                }
            }
        }

        /// <summary>
        /// Attribute length in bytes
        /// </summary>
        public int Length { get; set; }
        /// <summary>
        /// True if the attribute repeats
        /// </summary>
        public bool Repeating { get; set; }
        /// <summary>
        /// True if the attributes must be set when a document is saved.
        /// </summary>
        public bool Required { get; set; }
        /// <summary>
        /// True if the attribute cannot be changed.
        /// </summary>
        public bool ReadOnly { get; set; }
        /// <summary>
        /// True if the attribute is not shown when a document is opened.
        /// </summary>
        public bool Hidden { get; set; }
        /// <summary>
        /// True if it is value assisted.
        /// </summary>
        public bool ValueAssisted { get; set; }
        /// <summary>
        /// True if the value of this attribute can only selected from provided
        /// choices.  If false, user can enter their own value.
        /// </summary>
        public bool SelOnly { get; set; }

        /// <summary>
        /// Default value (in string)
        /// </summary>
        public string DefValue { get; set; }
        /// <summary>
        /// Parent attributes
        /// </summary>
        public HashSet<string> Parents { get; set; }
        /// <summary>
        /// Child attributes
        /// </summary>
        public HashSet<string> Children { get; set; }

        /// <summary>
        /// The value list
        /// </summary>
        public List<NameSet> ValueList { get; set; }

        /// <summary>
        /// Name and DisplayName start as null here.
        /// </summary>
        public AttributeInfo()
            : this(null, null)
        {
        }
        public AttributeInfo(string name, string displayName)
        {
            Name = name;
            DisplayName = displayName;
            // Starts with an undefined type, a length of 255, every flag false, an empty default
            // and empty collections, so callers never meet a null collection.
            Type = AttributeTypes.Undefined;
            Length = 255;
            Repeating = false;
            Required = false;
            ReadOnly = false;
            Hidden = false;
            ValueAssisted = false;
            SelOnly = false;
            DefValue = string.Empty;
            Parents = new HashSet<string>();
            Children = new HashSet<string>();
            ValueList = new List<NameSet>();
        }

        /// <summary>
        /// Name is not copied, so the target keeps its own identity. Parents, Children and
        /// ValueList become new collections, so later adds or removes on either object do not
        /// affect the other. The NameSet items inside ValueList are still shared.
        /// </summary>
        public void CopyFrom(AttributeInfo attrInfo)
        {
            DisplayName = attrInfo.DisplayName;
            Type = attrInfo.Type;
            Length = attrInfo.Length;
            Repeating = attrInfo.Repeating;
            Required = attrInfo.Required;
            ReadOnly = attrInfo.ReadOnly;
            Hidden = attrInfo.Hidden;
            ValueAssisted = attrInfo.ValueAssisted;
            SelOnly = attrInfo.SelOnly;
            DefValue = attrInfo.DefValue;
            Parents = new HashSet<string>(attrInfo.Parents);
            Children = new HashSet<string>(attrInfo.Children);
            ValueList = new List<NameSet>(attrInfo.ValueList);
        }

        /// <summary>
        /// Indicate if this is a custom attribute.
        /// </summary>
        /// <returns>False.</returns>
        public virtual bool IsCustomAttribute()
        {
            // Subclasses override this to mark custom attributes.
            return false;
        }

        /// <summary>
        /// Indicate if the attribute has parents.
        /// </summary>
        /// <returns>True if it has parent.</returns>
        public bool HasParents()
        {
            return (Parents.Count > 0);
        }
        /// <summary>
        /// Indicate if the attribute has children.
        /// </summary>
        /// <returns>True if it has children.</returns>
        public bool HasChildren()
        {
            return (Children.Count > 0);
        }

        /// <summary>
        /// Check if the provided attribute name is a child of this attribute.
        /// </summary>
        /// <param name="attrName">The attribute name</param>
        /// <returns>True if it is child of this attribute.</returns>
        public bool IsChild(string attrName)
        {
            return (Children.Contains(attrName));
        }

        /// <summary>
        /// Check if the provided attribute name is a parent of this attribute.
        /// </summary>
        /// <param name="attrName">The attribute name</param>
        /// <returns>True if it is parent of this attribute.</returns>
        public bool IsParent(string attrName)
        {
            return (Parents.Contains(attrName));
        }

        /// <summary>
        /// Unlike SearchValue, this match is exact and case sensitive under the current culture. It
        /// returns null when nothing matches.
        /// </summary>
        public NameSet FindValueByDisplayName(string dispName)
        {
            return FindValue(dispName, searchByDisplayName: true, caseSensitive: true);
        }

        /// <summary>
        /// Convert display name to value (name).  If can't find it, return the same value.
        /// </summary>
        /// <param name="displayName">The display name to convert.</param>
        /// <returns>The value (name) of the attribute.</returns>
        public string ToValueName(string displayName)
        {
            // The search ignores case, so "open" finds a value shown as "Open".
            NameSet valSet = SearchValue(displayName, searchByDisplayName: true);
            return (valSet == null) ? displayName : valSet.Name;
        }

        /// <summary>
        /// Convert value (name) to display name.  If can't find it, return the same value.
        /// </summary>
        /// <param name="name">The name to convert.</param>
        /// <returns>The display name of the attribute.</returns>
        public string ToValueDisplayName(string name)
        {
            NameSet valSet = SearchValue(name, searchByDisplayName: false);
            return (valSet == null) ? name : valSet.DisplayName;
        }

        /// <summary>
        /// Search the value set by value (name).
        /// This call is case insensitive.
        /// </summary>
        /// <param name="value">The value to search.</param>
        /// <returns>The name set containing this value, null if the value can't be found.</returns>
        public NameSet SearchValue(string value)
        {
            return SearchValue(value, searchByDisplayName: false);
        }

        /// <summary>
        /// Search the value set by value (name or display name).
        /// This call is case insensitive.
        /// </summary>
        /// <param name="value">The value to search.</param>
        /// <param name="searchByDisplayName">Whether I should use the display name on the value set.</param>
        /// <returns>The name set containing this value, null if the value can't be found.</returns>
        public NameSet SearchValue(string value, bool searchByDisplayName)
        {
            return FindValue(value, searchByDisplayName, caseSensitive: false);
        }

        /// <summary>
        /// Both the name and the display name must match, ignoring case. Returns the first such
        /// entry, or null.
        /// </summary>
        public NameSet SearchValue(string valueName, string valueDisplayName)
        {
            bool caseSensitive = false;
            StringComparison strComp = GetStringComparison(caseSensitive);
            // Throws NullReferenceException if any entry has a null Name or DisplayName.
            return ValueList.Where(v => v.Name.Equals(valueName, strComp) && v.DisplayName.Equals(valueDisplayName, strComp)).FirstOrDefault();
        }

        /// <summary>
        /// Returns the first entry in list order that matches; later duplicates are never reached.
        /// A null entry name or display name throws.
        /// </summary>
        private NameSet FindValue(string value, bool searchByDisplayName, bool caseSensitive)
        {
            return ValueList.Select(v => new {
                v = v,
                tempValue = searchByDisplayName ? v.DisplayName : v.Name
            })
                                     .Where(a => a.tempValue.Equals(value, GetStringComparison(caseSensitive)))
                                     .Select(a => a.v)
                                     .FirstOrDefault();
        }

        private StringComparison GetStringComparison(bool caseSensitive)
        {
            // Both comparisons use the current culture, so matching can differ from one user
            // locale to another.
            return caseSensitive ? StringComparison.CurrentCulture : StringComparison.CurrentCultureIgnoreCase;
        }
    }
}
